namespace Supervisor.Messages
{
    /// <summary>
    /// Why a user session changed, in the order of Supervisor.Services.Entities.SessionStates.
    /// </summary>
    public enum SessionStates
    {
        ConsoleConnect = 1,
        ConsoleDisconnect = 2,
        RemoteConnect = 3,
        RemoteDisconnect = 4,
        SessionLogon = 5,
        SessionLogoff = 6,
        SessionLock = 7,
        SessionUnlock = 8,
        SessionRemoteControl = 9
    }
}

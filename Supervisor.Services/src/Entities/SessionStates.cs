/*
 * Lists session change kinds, numbered from 1. SessionChanged casts them by numeric value into the
 * messaging enum, so their order matters.
 */
namespace Supervisor.Services.Entities
{
    public enum SessionStates
    {
        ConsoleConnect = 1,
        ConsoleDisconnect,
        RemoteConnect,
        RemoteDisconnect,
        SessionLogon,
        SessionLogoff,
        SessionLock,
        SessionUnlock,
        SessionRemoteControl
    }
}

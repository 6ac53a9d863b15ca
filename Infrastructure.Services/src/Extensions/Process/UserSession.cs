namespace Infrastructure.Services.Extensions.Process
{
    /// <summary>
    /// A user's logon session on this machine.
    /// </summary>
    public class UserSession
    {
        public uint SessionIdentifier { get; set; }

        public string DomainQualifiedUsername { get; set; }

        public string Username { get; set; }

        public string SecurityIdentifier { get; set; }

        public string Station { get; set; }

        public SessionConnectStates State { get; set; }
    }

    /// <summary>
    /// Connection state of a session (the WTS connect states).
    /// </summary>
    public enum SessionConnectStates
    {
        Active,
        Connected,
        ConnectQuery,
        Shadow,
        Disconnected,
        Idle,
        Listen,
        Reset,
        Down,
        Init
    }
}

namespace Frontend.Services.Entities
{
    /// <summary>
    /// Protection as the Dns reports it, in the order of Dns.Messages.Entities.ProtectionStates; each name that reaches the tray has an Assets/system-tray-&lt;name&gt;.ico.
    /// </summary>
    public enum ProtectionStates
    {
        Protected,
        Unprotected,
        Disabled,
        Initializing,
        UserDisabled,
        SystemAndUserDisabled
    }
}

namespace Dns.Messages.Entities
{
    /// <summary>
    /// Protection of the DNS proxy, in the order of Dns.Services.Entities.ProtectionStates.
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

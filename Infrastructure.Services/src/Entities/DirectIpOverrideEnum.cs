namespace Infrastructure.Services.Entities
{
    /// <summary>
    /// Direct IP mode: the values of the settings and local overrides, then the lower-case values
    /// that ProcessExtensionsStatics.DirectIpOverride reads from the machine.
    /// </summary>
    public enum DirectIpOverrideEnum
    {
        Default,
        NotSupported,
        Off,
        On,
        Monitoring,
        Universal,
        enabled,
        disabled,
        monitor
    }
}

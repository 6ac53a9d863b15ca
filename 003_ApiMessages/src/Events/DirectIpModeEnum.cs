namespace Api.Messages.Events
{
    /// <summary>
    /// Disabled is 0 and the default.
    /// </summary>
    public enum DirectIpModeEnum
    {
        Disabled,
        Protected,
        Monitored
    }
}

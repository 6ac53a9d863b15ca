namespace Api.Messages.Events
{
    /// <summary>
    /// Disabled is 0 and the default. Off, On and Monitoring are the frontend's names of the same
    /// values.
    /// </summary>
    public enum DirectIpModeEnum
    {
        Disabled,
        Protected,
        Monitored,
        Off = Disabled,
        On = Protected,
        Monitoring = Monitored
    }
}

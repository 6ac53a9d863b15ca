namespace Api.Messages.Events
{
    public interface LocalOverrideSettingsUpdated
    {
        /// <summary>
        /// Local override settings for Outlook add-in (Independant of cloud)
        /// </summary>
        LocalOverrideSettings LocalOverrides { get; set; }
    }
}

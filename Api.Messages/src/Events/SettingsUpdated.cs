namespace Api.Messages.Events
{
    public interface SettingsUpdated
    {
        /// <summary>
        /// Settings supplied by the cloud for the agent
        /// </summary> 
        SettingsInfo Settings { get; set; }
    }
}

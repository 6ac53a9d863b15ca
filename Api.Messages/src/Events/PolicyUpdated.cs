namespace Api.Messages.Events
{
    /// <summary>
    /// Event contract carrying a PolicyInfo of bypass lists and endpoints.
    /// </summary>
    public interface PolicyUpdated
    {
        PolicyInfo Policy { get; set; }
    }
}

namespace Api.Messages.Requests
{
    /// <summary>
    /// Request contract carrying only an email address for discovery.
    /// </summary>
    public interface DiscoveryRequest
    {
        string EmailAddress { get; set; }
    }
}

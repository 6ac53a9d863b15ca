namespace Api.Messages.Requests
{
    /// <summary>
    /// Request contract carrying only an email address for federation.
    /// </summary>
    public interface FederationRequest
    {
        string EmailAddress { get; set; }
    }
}

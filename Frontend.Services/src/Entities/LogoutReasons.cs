namespace Frontend.Services.Entities
{
    /// <summary>
    /// Why the user was signed out, in the order of Api.Messages.Responses.LogoutReasons.
    /// </summary>
    public enum LogoutReasons
    {
        Unauthorised,
        DateTooSkewed,
        UserTriggered,
        Requested,
        Timeout,
        Unknown
    }
}

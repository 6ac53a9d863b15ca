namespace Deployment.Messages.Requests
{
    /// <summary>
    /// Holds the user and the cookie text to add for that user.
    /// </summary>
    public interface IEAddCookieRequest
    {
        string User { get; set; }
        string Cookie { get; set; }
    }
}

namespace Api.Messages.Requests
{
    /// <summary>
    /// Request contract with a password and a DisableViaUsers flag.
    /// </summary>
    public interface AuthorisationRequest
    {
        string Password { get; set; }
        bool DisableViaUsers { get; set; }
    }
}

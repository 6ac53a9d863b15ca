namespace Api.Messages.Requests
{
    /// <summary>
    /// Request contract with password, username and session number for one user.
    /// </summary>
    public interface AuthorisationUserRequest
    {
        string Password { get; set; }
        string Username { get; set; }
        int SessionId { get; set; }
    }
}

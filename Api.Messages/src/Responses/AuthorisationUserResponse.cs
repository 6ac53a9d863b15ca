namespace Api.Messages.Responses
{
    /// <summary>
    /// Response contract for a user request, holding only a boolean Result.
    /// </summary>
    public interface AuthorisationUserResponse
    {
        bool Result { get; set; }
    }
}

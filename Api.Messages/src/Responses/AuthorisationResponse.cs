namespace Api.Messages.Responses
{
    /// <summary>
    /// Response contract whose only member is a boolean Result.
    /// </summary>
    public interface AuthorisationResponse
    {
        bool Result { get; set; }
    }
}

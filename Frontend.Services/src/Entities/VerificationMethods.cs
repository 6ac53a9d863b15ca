namespace Frontend.Services.Entities
{
    /// <summary>
    /// How a verification code reaches the user, in the order of Api.Messages.Responses.VerificationMethods.
    /// </summary>
    public enum VerificationMethods
    {
        Email,
        Sms,
        ThirdParty
    }
}

namespace Frontend.Services.Controls
{
    /// <summary>
    /// The status page WebControl shows, in the layout of Entities.FederationStates (FederationConverter casts by value).
    /// </summary>
    public enum FederationStates
    {
        Unknown,
        Ready,
        AuthenticationCompleted,
        InvalidCredentials,
        InvalidSamlKey,
        CertificateError,
        InternalServerError,
        PageError,
        Failed
    }
}

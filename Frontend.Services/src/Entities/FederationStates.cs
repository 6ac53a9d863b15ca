namespace Frontend.Services.Entities
{
    /// <summary>
    /// Progress of a single sign-on; FederationConverter casts it by value to Controls.FederationStates, so both keep this layout.
    /// </summary>
    public enum FederationStates
    {
        Unknown,
        Ready,
        SsoProviderCompleted,
        InvalidCredentials,
        InvalidSamlKey,
        CertificateError,
        InternalServerError,
        PageError
    }
}

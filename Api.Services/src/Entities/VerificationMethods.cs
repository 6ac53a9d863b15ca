namespace Api.Services.Entities
{
    /// <summary>
    /// Available account recovery process.
    /// </summary>
    public enum VerificationMethods
    {
        /// <summary>Account recovery via email.</summary>
        Email,

        /// <summary>Account recovery via SMS.</summary>
        Sms,

        /// <summary>Account recovery via third party.</summary>
        ThirdParty
    }
}

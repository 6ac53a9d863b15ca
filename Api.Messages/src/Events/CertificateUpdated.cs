namespace Api.Messages.Events
{
    /// <summary>
    /// The payload includes the private key, so handle it like secret material.
    /// </summary>
    public interface CertificateUpdated
    {
        /// <summary>
        /// The certificate details supplied at registration
        /// </summary>
        CertificateEventInfo CertInfo { get; set; }
    }
}

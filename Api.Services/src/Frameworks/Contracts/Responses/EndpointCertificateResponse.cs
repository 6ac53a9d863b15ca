using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates an HTTP response returned from an API call.
    /// </summary>
    [DataContract]
    public sealed class EndpointCertificateResponse
    {
        /// <summary>
        /// Gets the certificate data provided in the response.
        /// </summary>
        [DataMember(Name = "certificate")]
        public string Certificate { get; set; }

        /// <summary>
        /// Gets the expiry of the certificate provided in the response.
        /// </summary>
        [DataMember(Name = "expiry")]
        public string Expiration { get; set; }
    }
}

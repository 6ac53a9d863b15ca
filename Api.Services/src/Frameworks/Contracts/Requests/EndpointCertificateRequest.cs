using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Requests
{
    /// <summary>
    /// Represents an enrollment request.
    /// </summary>
    [DataContract]
    public sealed class EndpointCertificateRequest
    {
        /// <summary>
        /// Gets or sets the device identifier. Retrieve this value via the
        /// Windows WMI Win32_ComputerSystemProduct identifying number.
        /// </summary>
        [DataMember(Name = "deviceId")]
        public string DeviceIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the public key. Retrieve this via the certificates
        /// key.pub file.
        /// </summary>
        [DataMember(Name = "publicKey")]
        public string PublicKey { get; set; }

        /// <summary>
        /// Gets or sets the preferred expiry. This is 90-180 days.
        /// </summary>
        [DataMember(Name = "preferredExpiry")]
        public int Expiry { get; set; }

        /// <summary>
        /// Gets or sets the GMS version.
        /// </summary>
        [DataMember(Name = "version")]
        public int Version { get; set; }
    }
}

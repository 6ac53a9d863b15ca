using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates an HTTP response returned from an API call.
    /// </summary>
    [DataContract]
    public sealed class DnsAddressesResponse
    {
        /// <summary>
        /// Gets the client ip address provided in the response.
        /// </summary>
        [DataMember(Name = "clientIpAddress")]
        public string Client { get; set; }

        /// <summary>
        /// Gets the array of dns address data.
        /// </summary>
        [DataMember(Name = "servers")]
        public DnsAddressesResponseServerData[] Addresses { get; set; }
    }
}

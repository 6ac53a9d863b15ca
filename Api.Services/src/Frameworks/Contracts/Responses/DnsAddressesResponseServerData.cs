using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates one of several records returned within a DnsAddressesResponse.
    /// </summary>
    [DataContract]
    public sealed class DnsAddressesResponseServerData
    {
        /// <summary>
        /// Gets the host value provided in the response.
        /// </summary>
        [DataMember(Name = "hostname")]
        public string Host { get; set; }

        /// <summary>
        /// Gets the ip value provided in the response.
        /// </summary>
        [DataMember(Name = "ipAddress")]
        public string Ip { get; set; }

        /// <summary>
        /// Gets the priority value provided in the response.
        /// </summary>
        [DataMember(Name = "priority")]
        public int Priority { get; set; }
    }
}

/*
 * Data contracts for DNS addresses; only members marked DataMember take part in DataContract
 * serialization.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dns.Services.Entities
{
    /// <summary>The cloud's DNS servers, and the system's own DNS addresses.</summary>
    [DataContract]
    public class AddressInfo
    {
        [DataMember] public IList<AddressData> Addresses { get; set; }
        [DataMember] public List<string> SystemAddresses { get; set; }
    }

    /// <summary>
    /// One DNS server: host name, IP address as text and an integer priority.
    /// </summary>
    [DataContract]
    public class AddressData
    {
        [DataMember] public string Host { get; set; }
        [DataMember] public string Ip { get; set; }
        [DataMember] public int Priority { get; set; }
    }
}

using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dns.Services.Entities
{
    /// <summary>The endpoint certificate the proxy serves TLS with, and the authorities behind it.</summary>
    [DataContract]
    public class CertificateInfo
    {
        [DataMember] public string Public { get; set; }
        [DataMember] public string Intermediates { get; set; }
        [DataMember] public string PrivateKey { get; set; }
        [DataMember] public List<string> Authority { get; set; }
    }
}

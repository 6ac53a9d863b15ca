using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dns.Services.Entities
{
    /// <summary>What the proxy lets past: bypassed domains and addresses, the cloud's own addresses and the regions' hosts.</summary>
    [DataContract]
    public class PolicyInfo
    {
        [DataMember] public IList<string> DomainBypasses { get; set; }
        [DataMember] public IList<string> IpBypasses { get; set; }
        [DataMember] public IList<string> EvraniaIps { get; set; }
        [DataMember] public IList<string> RegionBypasses { get; set; }
    }
}

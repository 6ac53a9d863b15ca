using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Api.Messages.Events
{
    /// <summary>
    /// Bypass entries are strings the receiver must parse; nothing here checks their form.
    /// </summary>
    [DataContract]
    public class PolicyInfo
    {
        /// <summary>
        /// Create Policy info
        /// </summary>
        /// <param name="domainBypasses">List of domain bypasses</param>
        /// <param name="ipBypasses">List of ip bypasses (ipv4 / ipv6 / cidr)</param>
        /// <param name="evraniaIps">List of potential endpoints for the agent to talk to</param>
        /// <param name="updated">Last time the policy was updated</param>
        public PolicyInfo(List<string> domainBypasses, List<string> ipBypasses, List<string> evraniaIps, string updated)
        {
            DomainBypasses = domainBypasses;
            IpBypasses = ipBypasses;
            EvraniaIps = evraniaIps;
            Updated = updated;
        }

        /// <summary>
        /// List of domains that can bypass Evrania inspection
        /// </summary>
        [DataMember]
        public List<string> DomainBypasses { get; set; }

        /// <summary>
        /// List of IP addresses / CIDRs that can bypass Evrania inspection
        /// </summary>
        [DataMember]
        public List<string> IpBypasses { get; set; }

        /// <summary>
        /// List of Evrania inspection endpoints
        /// </summary>
        [DataMember]
        public List<string> EvraniaIps { get; set; }

        /// <summary>
        /// Last time the policy was updated
        /// </summary>
        [DataMember]
        public string Updated { get; set; }
    }
}

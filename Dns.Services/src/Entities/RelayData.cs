/*
 * Bundles the relay's protection state, certificate, addresses, policy, settings, principal and
 * DNS server availability into one serializable object. IProvideRelay exposes it as Data. The
 * KnownType attributes register each member type with the data contract serializer.
 */
using System.Runtime.Serialization;

namespace Dns.Services.Entities
{
    [DataContract]
    [KnownType(typeof(ProtectionStates))]
    [KnownType(typeof(CertificateInfo))]
    [KnownType(typeof(AddressInfo))]
    [KnownType(typeof(PolicyInfo))]
    [KnownType(typeof(SettingsInfo))]
    [KnownType(typeof(PrincipalInfo))]
    public class RelayData
    {
        [DataMember] public ProtectionStates Protection { get; set; }

        [DataMember] public CertificateInfo Certificate { get; set; }

        [DataMember] public AddressInfo Address { get; set; }

        [DataMember] public PolicyInfo Policy { get; set; }

        [DataMember] public SettingsInfo Settings { get; set; }

        [DataMember] public PrincipalInfo Principal { get; set; }

        [DataMember] public bool DnsServerAvailable { get; set; }
    }
}

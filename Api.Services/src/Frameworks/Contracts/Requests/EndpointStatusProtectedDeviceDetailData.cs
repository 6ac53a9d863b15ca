/*
 * Holds a device's hardware, Windows, network and health details as a data contract, which
 * EndpointStatusRequest carries under its "protectedDeviceDetail" member. Each property is bound
 * to a fixed wire name that often differs from the property name.
 */
using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Requests
{
    [DataContract]
    public sealed class EndpointStatusProtectedDeviceDetailData
    {
        /// <summary>
        /// Renaming a property leaves the payload unchanged, but editing a Name value changes the
        /// wire format that the receiver expects.
        /// </summary>
        [DataMember(Name = "processor")]
        public string ProcessorInfo { get; set; }

        /// <summary>
        /// Unsigned 64-bit, so a negative value cannot be held.
        /// </summary>
        [DataMember(Name = "installedRam")]
        public ulong InstalledRam { get; set; }

        [DataMember(Name = "productId")]
        public string WindowsProductId { get; set; }

        [DataMember(Name = "osEdition")]
        public string WindowsEdition { get; set; }

        /// <summary>
        /// Kept as a string, so no date parsing or format check happens here.
        /// </summary>
        [DataMember(Name = "osInstalled")]
        public string WindowsInstallDate { get; set; }

        [DataMember(Name = "osModel")]
        public string WindowsSystemModel { get; set; }

        [DataMember(Name = "penTouch")]
        public bool PenTouchStatus { get; set; }

        [DataMember(Name = "osBuild")]
        public string WindowsBuild { get; set; }

        [DataMember(Name = "subnetMask")]
        public string Ipv4Mask { get; set; }

        [DataMember(Name = "macAddress")]
        public string PhysicalAddress { get; set; }

        [DataMember(Name = "defaultGateway")]
        public string PrimaryGateway { get; set; }

        /// <summary>
        /// Because bool defaults to false, a status flag missing from the payload reads the same as
        /// an explicit false.
        /// </summary>
        [DataMember(Name = "policyStatus")]
        public bool PolicyOk { get; set; }

        [DataMember(Name = "certificateStatus")]
        public bool CertificateOk { get; set; }

        [DataMember(Name = "antiTamperPasswordStatus")]
        public bool AntiTamper { get; set; }

        [DataMember(Name = "dnsServerStatus")]
        public bool DnsServerAvailable { get; set; }
    }
}

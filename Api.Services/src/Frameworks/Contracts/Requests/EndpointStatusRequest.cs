using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Requests
{
    /// <summary>
    /// Represents an endpoint device status request.
    /// </summary>
    [DataContract]
    public sealed class EndpointStatusRequest
    {
        /// <summary>
        /// Gets or sets the device identifier. This is a unique value derived
        /// from hardware.
        /// </summary>
        [DataMember(Name = "deviceId")]
        public string DeviceIdentifier { get; set; }

        /// <summary>
        /// Gets or sets the host name of the device.
        /// </summary>
        [DataMember(Name = "deviceName")]
        public string DeviceName { get; set; }

        /// <summary>
        /// Gets or sets the device status. This can be 'Unprotected' or
        /// 'ProtectedPending' or 'Protected' or 'Error'.
        /// </summary>
        [DataMember(Name = "status")]
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the user disposition of this request.
        /// </summary>
        [DataMember(Name = "userDisposition")]
        public EndpointStatusRequestDispositionData Disposition { get; set; }

        /// <summary>
        /// Gets or sets the policy last updated date. This is the last time
        /// the Symantec DLP Endpoint software for Windows Agent performed an
        /// update of personal device protection policy.
        /// </summary>
        [DataMember(Name = "lastSync")]
        public string PolicyUpdated { get; set; }

        /// <summary>
        /// Gets or sets the device software last updated date. This is the
        /// time the Symantec DLP endpoint software for Windows Agent last
        /// performed a software check.
        /// </summary>
        [DataMember(Name = "lastUpdate")]
        public string ProductUpdated { get; set; }

        /// <summary>
        /// Gets or sets the version of Symantec DLP Endpoint software for
        /// Windows agent installed on the device.
        /// </summary>
        [DataMember(Name = "version")]
        public string ProductVersion { get; set; }

        /// <summary>
        /// Gets or sets the operating system platform of the device.
        /// </summary>
        [DataMember(Name = "os")]
        public string OperatingSystemPlatform { get; set; }

        /// <summary>
        /// Gets or sets the version of operating system installed on the
        /// device.
        /// </summary>
        [DataMember(Name = "osVersion")]
        public string OperatingSystemVersion { get; set; }

        /// <summary>
        /// Gets or sets the OS architecture of the device.
        /// </summary>
        [DataMember(Name = "osArch")]
        public string OperatingSystemArchitecture { get; set; }

        /// <summary>
        /// Gets or sets the IP address of the device.
        /// </summary>
        [DataMember(Name = "ipAddress")]
        public string IpAddress { get; set; }

        /// <summary>
        /// Gets or sets the Windows network domain of which the device is a
        /// member.
        /// </summary>
        [DataMember(Name = "networkDomain")]
        public string NetworkDomain { get; set; }

        /// <summary>
        /// Gets or sets the protected device detail data, which describes the
        /// device in more detail.
        /// </summary>
        [DataMember(Name = "protectedDeviceDetail")]
        public EndpointStatusProtectedDeviceDetailData ProtectedDeviceDetails { get; set; }

        /// <summary>
        /// Gets or sets the user details, which describes users logged on the
        /// device.
        /// </summary>
        [DataMember(Name = "userDetails")]
        public EndpointStatusUserLists[] UserDetails { get; set; }
    }
}

using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates an HTTP response returned from an API call.
    /// </summary>
    [DataContract]
    public sealed class EndpointSettingsResponse
    {
        /// <summary>
        /// Gets a value indicating if automatic updates are enabled.
        /// </summary>
        [DataMember(Name = "autoUpdate")]
        public bool EnableAutoUpdate { get; set; }

        /// <summary>
        /// Gets a value indicating if user login is enabled.
        /// </summary>
        [DataMember(Name = "userLogin")]
        public bool EnableUserAuthentication { get; set; }

        /// <summary>
        /// Gets a value indicating if transparent identification is allowed.
        /// </summary>
        [DataMember(Name = "allowTransparentId")]
        public bool EnableSessionAuthentication { get; set; }

        /// <summary>
        /// Gets a value indicating if user login is enforced.
        /// </summary>
        [DataMember(Name = "enforceUserLogin")]
        public bool EnforceUserAuthentication { get; set; }

        /// <summary>
        /// Gets the anti-tamper hash provided in the response.
        /// </summary>
        [DataMember(Name = "antiTamperHash")]
        public string AuthorisationHash { get; set; }

        /// <summary>
        /// Gets the uninstall password information provided in the response.
        /// </summary>
        [DataMember(Name = "uninstallPasswordInfo")]
        public EndpointSettingsResponseRemovalData Removal { get; set; }
        
        /// <summary>
        /// Gets a value indicating if file remediation is enabled.
        /// </summary>
        [DataMember(Name = "enableFileRemediation")]
        public bool EnableFileRemediation { get; set; }

        /// <summary>
        /// Gets a value indicating if file remediation notifications are enabled.
        /// </summary>
        [DataMember(Name = "enableFileRemediationNotifications")]
        public bool EnableFileRemediationToasts { get; set; }

        /// <summary>
        /// Gets a value indicating if the uninstall password is enabled.
        /// </summary>
        [DataMember(Name = "enableUninstallPassword")]
        public bool EnableUninstallPassword { get; set; }

        /// <summary>
        /// Gets a value indicating if automatic enrolment is enabled.
        /// </summary>
        [DataMember(Name = "enableAutoEnrolment")]
        public bool EnableDeviceEnrollment { get; set; }

        /// <summary>
        /// Gets the direct ip mode provided in the response.
        /// </summary>
        [DataMember(Name = "directIpMode")]
        public string DirectIpMode { get; set; }


        /// <summary>
        /// Gets a value indicating if internal ips are allowed.
        /// </summary>
        [DataMember(Name = "allowInternalIps")]
        public bool AllowInternalIps { get; set; }

        /// <summary>
        /// Gets the ldap mail attribute provided in the response.
        /// </summary>
        [DataMember(Name = "ldapMailAttribute", IsRequired = false)]
        public string LdapEmailProperty { get; set; }

        /// <summary>
        /// Gets a value indicating if updates are silent.
        /// </summary>
        [DataMember(Name = "silentUpdate", IsRequired = false)]
        public bool SilentUpdate { get; set; }   
    }
}

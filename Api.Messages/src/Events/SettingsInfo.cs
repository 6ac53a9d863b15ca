using Infrastructure.Services.Entities;
using System.Runtime.Serialization;

namespace Api.Messages.Events
{
    /// <summary>
    /// Setters are private, so after construction only the serialiser can set these values.
    /// </summary>
    [DataContract]
    public class SettingsInfo
    {
        /// <summary>
        /// Argument order matters: nine of the values share the bool type, so swapped arguments
        /// still compile.
        /// </summary>
        public SettingsInfo(bool enableAutoUpdate, bool enableUserAuthentication, bool enforceUserAuthentication, bool enableUserAuthorisation, bool enableFileRemediation, bool enableFileRemediationToasts, bool enableDeviceEnrollment, DirectIpModeEnum directIpMode, bool allowInternalIps, DirectIpOverrideEnum directIpOverride, string ldapEmailProperty)
        {
            EnableAutoUpdate = enableAutoUpdate;
            EnableUserAuthentication = enableUserAuthentication;
            EnforceUserAuthentication = enforceUserAuthentication;
            EnableUserAuthorisation = enableUserAuthorisation;
            EnableFileRemediation = enableFileRemediation;
            EnableFileRemediationToasts = enableFileRemediationToasts;
            EnableDeviceEnrollment = enableDeviceEnrollment;
            DirectIpMode = directIpMode;
            AllowInternalIps = allowInternalIps;
            // The property spells IP in capitals while the parameter does not; the wire name
            // follows the property.
            DirectIPOverride = directIpOverride;
            LdapEmailProperty = ldapEmailProperty;
        }

        /// <summary>
        /// Flag indicating whether auto update is enabled
        /// </summary>
        [DataMember]
        public bool EnableAutoUpdate { get; private set; }

        /// <summary>
        /// Flag indicating whether user authentication is enabled
        /// </summary>
        [DataMember]
        public bool EnableUserAuthentication { get; private set; }

        /// <summary>
        /// Flag indicating whether user authentication is enforced
        /// </summary>
        [DataMember]
        public bool EnforceUserAuthentication { get; private set; }

        /// <summary>
        /// Flag indicating whether user authorisation is enforced
        /// </summary>
        [DataMember]
        public bool EnableUserAuthorisation { get; private set; }

        /// <summary>
        /// Flag indicating whether file remediation is enabled
        /// </summary>
        [DataMember]
        public bool EnableFileRemediation { get; private set; }

        /// <summary>
        /// Flag indicating whether file remediation toasts are enabled
        /// </summary>
        [DataMember]
        public bool EnableFileRemediationToasts { get; private set; }

        /// <summary>
        /// Flag indicating whether device enrollment is enabled
        /// </summary>
        [DataMember]
        public bool EnableDeviceEnrollment { get; private set; }

        /// <summary>
        /// The direct ip connection mode
        /// </summary>
        [DataMember]
        public DirectIpModeEnum DirectIpMode { get; private set; }

        /// <summary>
        /// Allow direct ip connections to internal IPs
        /// </summary>
        [DataMember]
        public bool AllowInternalIps { get; private set; }

        /// <summary>
        /// Enable direct ip when changing IP addresses
        /// </summary>
        [DataMember]
        public DirectIpOverrideEnum DirectIPOverride { get; private set; }

        /// <summary>
        /// LDAP Email Property
        /// </summary>
        [DataMember]
        public string LdapEmailProperty { get; private set; }
    }
}

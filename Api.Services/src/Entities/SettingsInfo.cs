/*
 * Serializable settings section of CommunicationData, holding options for update, authentication,
 * removal checks, file remediation, enrollment and direct IP. Every value except DirectIpOverride
 * comes in through the single constructor. Most members are readonly fields rather than
 * properties, so code cannot change them after construction. EnableUserAuthentication and
 * DirectIpMode are writable fields, and DirectIpOverride is a settable property. The KnownType
 * attributes register the two direct-IP enum types with the serializer.
 */
using System;
using System.Runtime.Serialization;
using Infrastructure.Services.Entities;


namespace Api.Services.Entities
{
    [DataContract]
    [KnownType(typeof(DirectIpModeEnum))]
    [KnownType(typeof(Infrastructure.Services.Entities.DirectIpOverrideEnum))]
    public class SettingsInfo
    {
        #region Constructors...
        /// <summary>
        /// The parameters map one to one, in order, onto the fields below. None of them is checked,
        /// so null strings and a RemovalIterations of zero are kept as given.
        /// </summary>
        public SettingsInfo(
            bool enableAutoUpdate,
            bool enableUserAuthentication,
            bool enableSessionAuthentication,
            bool enforceUserAuthentication,
            String authorisationHash,
            String removalHash,
            String removalSalt,
            uint removalIterations,
            bool enableFileRemediation,
            bool enableFileRemediationToasts,
            bool enableUninstallPassword,
            bool enableDeviceEnrollment,
            DirectIpModeEnum directIpMode,
            bool allowInternalIps,
            String ldapEmailProperty,
            bool silentUpdate)
        {
            EnableAutoUpdate = enableAutoUpdate;
            EnableUserAuthentication = enableUserAuthentication;
            EnableSessionAuthentication = enableSessionAuthentication;
            EnforceUserAuthentication = enforceUserAuthentication;
            AuthorisationHash = authorisationHash;
            RemovalHash = removalHash;
            RemovalSalt = removalSalt;
            RemovalIterations = removalIterations;
            EnableFileRemediation = enableFileRemediation;
            EnableFileRemediationToasts = enableFileRemediationToasts;
            EnableUninstallPassword = enableUninstallPassword;
            EnableDeviceEnrollment = enableDeviceEnrollment;
            DirectIpMode = directIpMode;
            AllowInternalIps = allowInternalIps;
            LdapEmailProperty = ldapEmailProperty;
            SilentUpdate = silentUpdate;
        }
        #endregion
        

        #region Public Properties...
        [DataMember]
        public readonly bool EnableAutoUpdate;

        /// <summary>
        /// Unlike its neighbours this field is not readonly, so it can be changed after
        /// construction.
        /// </summary>
        [DataMember]
        public bool EnableUserAuthentication;

        [DataMember]
        public readonly bool EnableSessionAuthentication;

        [DataMember]
        public readonly bool EnforceUserAuthentication;

        [DataMember]
        public readonly String AuthorisationHash;

        /// <summary>
        /// RemovalHash, RemovalSalt and RemovalIterations are stored exactly as received; nothing
        /// in this type derives or verifies them.
        /// </summary>
        [DataMember]
        public readonly String RemovalHash;

        [DataMember]
        public readonly String RemovalSalt;

        [DataMember]
        public readonly uint RemovalIterations;

        [DataMember]
        public readonly bool EnableFileRemediation;

        [DataMember]
        public readonly bool EnableFileRemediationToasts;

        [DataMember]
        public readonly bool EnableUninstallPassword;

        [DataMember]
        public readonly bool EnableDeviceEnrollment;

        /// <summary>
        /// This field is writable, unlike most fields here, and is paired with DirectIpOverride
        /// below.
        /// </summary>
        [DataMember]
        public DirectIpModeEnum DirectIpMode;

        /// <summary>
        /// This is not a constructor parameter; it starts as Default until it is set.
        /// </summary>
        [DataMember]
        public Infrastructure.Services.Entities.DirectIpOverrideEnum DirectIpOverride { get; set; } = Infrastructure.Services.Entities.DirectIpOverrideEnum.Default;

        [DataMember]
        public readonly bool AllowInternalIps;

        [DataMember]
        public readonly String LdapEmailProperty;

        [DataMember]
        public readonly bool SilentUpdate;
        #endregion
    }
}

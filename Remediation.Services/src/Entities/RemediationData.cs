/*
 * Data contracts for the Remediation container's state. They hold a hash collection per key, the
 * signed-in identities and how each was identified, the two file-remediation switches, and lists
 * of results per key.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Remediation.Services.Entities
{
    /// <summary>
    /// What the Remediation container keeps (cached as "RemediationData"): the hashes to look
    /// for per user, the signed-in identities, the settings and the results not yet reported.
    /// </summary>
    [DataContract]
    public class RemediationData
    {
        [DataMember]
        public Dictionary<string, HashCollection> ScanData { get; set; }

        [DataMember]
        public PrincipalInfo Principal { get; set; }

        [DataMember]
        public SettingsInfo Settings { get; set; }

        /// <summary>
        /// Has no initializer, so it stays null until assigned, unlike Dispositions.
        /// </summary>
        [DataMember]
        public Dictionary<string, List<RemediationResult>> CachedResults { get; set; }
    }

    [DataContract]
    public class PrincipalInfo
    {
        [DataMember]
        public List<IdentityData> Identities { get; set; }

        /// <summary>
        /// DataContractSerializer does not run constructors or property initializers. A
        /// deserialized instance therefore holds only what the data contained, and this may be
        /// null.
        /// </summary>
        [DataMember]
        public List<DispositionInfo> Dispositions { get; set; } = new List<DispositionInfo>();
    }

    [DataContract]
    public class SettingsInfo
    {
        /// <summary>
        /// The only constructor takes both switches, so a new instance always sets both.
        /// </summary>
        public SettingsInfo(bool enableFileRemediation, bool enableFileRemediationToasts)
        {
            EnableFileRemediation = enableFileRemediation;
            EnableFileRemediationToasts = enableFileRemediationToasts;
        }

        [DataMember]
        public bool EnableFileRemediation { get; set; }

        [DataMember]
        public bool EnableFileRemediationToasts { get; set; }
    }

    [DataContract]
    public class IdentityData
    {
        [DataMember]
        public uint SessionIdentifier { get; set; }

        [DataMember]
        public string SecurityIdentifier { get; set; }

        [DataMember]
        public string RemoteEmailAddress { get; set; }

        [DataMember]
        public string LocalEmailAddress { get; set; }

        [DataMember]
        public string LocalUserName { get; set; }
    }

    [DataContract]
    public class DispositionInfo
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public DispositionStates State { get; set; }

        [DataMember]
        public string SecurityIdentifier { get; set; }
    }

    /// <summary>How a user was identified, in the order of Api.Messages.Events.DispositionTypes.</summary>
    public enum DispositionStates
    {
        /// <summary>
        /// Values run from 0 to 6 in declaration order, so inserting or moving a member shifts the
        /// numbers of those after it.
        /// </summary>
        Anonymous,
        Explicit,
        ImplicitResolved,
        ImplicitNotFound,
        Local,
        Multiple,
        None
    }
}

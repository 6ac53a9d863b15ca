/*
 * Holds the state the Deployment container persists: the announced update, the installed product,
 * its settings and the known identities and their dispositions. The two comparers decide when
 * identity and disposition records count as the same, so that lists of them can be compared or
 * deduplicated.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Deployment.Services.Entities
{
    /// <summary>What the Deployment container keeps (cached as "InstallationData").</summary>
    [DataContract]
    public class InstallationData
    {
        [DataMember] public UpdateInfo Update { get; set; }
        [DataMember] public ProductInfo Product { get; set; }
        [DataMember] public SettingsInfo Settings { get; set; }
        [DataMember] public PrincipalInfo Principal { get; set; }
    }

    /// <summary>The update the Api announced.</summary>
    [DataContract]
    public class UpdateInfo
    {
        /// <summary>
        /// Version is serialised through its data contract, so it round-trips with all four
        /// components.
        /// </summary>
        [DataMember] public Version Version { get; set; }
        [DataMember] public string DownloadUrl { get; set; }
        [DataMember] public string FileName { get; set; }
        [DataMember] public string FileHashSha256 { get; set; }
    }

    /// <summary>The installed product.</summary>
    [DataContract]
    public class ProductInfo
    {
        [DataMember] public string Version { get; set; }
        [DataMember] public DateTime Updated { get; set; }
    }

    [DataContract]
    public class SettingsInfo
    {
        /// <summary>
        /// DataContractSerializer does not call constructors, so on deserialisation this
        /// constructor is bypassed and the values come only from the data members.
        /// </summary>
        public SettingsInfo(bool enableAutoUpdate, bool enableDeviceEnrollment)
        {
            EnableAutoUpdate = enableAutoUpdate;
            EnableDeviceEnrollment = enableDeviceEnrollment;
        }

        [DataMember] public bool EnableAutoUpdate { get; set; }
        [DataMember] public bool EnableDeviceEnrollment { get; set; }
    }

    [DataContract]
    public class PrincipalInfo
    {
        /// <summary>
        /// Either list can deserialise as null when it is absent from the stored data.
        /// </summary>
        [DataMember] public List<IdentityData> Identities { get; set; }
        [DataMember] public List<DispositionInfo> Dispositions { get; set; }
    }

    [DataContract]
    public class IdentityData
    {
        [DataMember] public string SecurityIdentifier { get; set; }
        [DataMember] public uint SessionIdentifier { get; set; }
        [DataMember] public string LocalUserName { get; set; }
        [DataMember] public string LocalEmailAddress { get; set; }
        [DataMember] public string RemoteEmailAddress { get; set; }
    }

    [DataContract]
    public class DispositionInfo
    {
        [DataMember] public string SecurityIdentifier { get; set; }
        [DataMember] public DispositionStates State { get; set; }
        [DataMember] public string Name { get; set; }
    }

    /// <summary>
    /// How a user was identified: Pending until the cloud has answered, then the states of
    /// Api.Messages.Events.DispositionTypes (mapped by name).
    /// </summary>
    public enum DispositionStates
    {
        /// <summary>
        /// As the first member, Pending is 0, the default State of a newly created DispositionInfo.
        /// </summary>
        Pending,
        Anonymous,
        Explicit,
        ImplicitResolved,
        ImplicitNotFound,
        Local,
        Multiple,
        None
    }

    /// <summary>Which browsers a user was enrolled in (null: not tried).</summary>
    public class UserEnrollmentResult
    {
        public UserEnrollmentResult(string user)
        {
            User = user;
        }

        public string User { get; }
        public bool? Chrome { get; set; }
        public bool? Edge { get; set; }
        public bool? Firefox { get; set; }
    }

    /// <summary>
    /// Equality compares all five fields, while the hash uses only the security and session
    /// identifiers. Records that differ only in names or addresses therefore share a hash but still
    /// compare unequal, which keeps the two consistent.
    /// </summary>
    public class IdentityDataComparer : IEqualityComparer<IdentityData>
    {
        public bool Equals(IdentityData x, IdentityData y) => ReferenceEquals(x, y) || (x != null && y != null && x.SecurityIdentifier == y.SecurityIdentifier && x.SessionIdentifier == y.SessionIdentifier
            && x.LocalUserName == y.LocalUserName && x.LocalEmailAddress == y.LocalEmailAddress && x.RemoteEmailAddress == y.RemoteEmailAddress);

        public int GetHashCode(IdentityData obj) => (obj.SecurityIdentifier ?? string.Empty).GetHashCode() ^ (int)obj.SessionIdentifier;
    }

    public class DispositionInfoComparer : IEqualityComparer<DispositionInfo>
    {
        /// <summary>
        /// State takes part in equality but not in the hash, so entries that differ only in State
        /// land together and still compare unequal.
        /// </summary>
        public bool Equals(DispositionInfo x, DispositionInfo y) => ReferenceEquals(x, y) || (x != null && y != null && x.SecurityIdentifier == y.SecurityIdentifier && x.State == y.State && x.Name == y.Name);

        public int GetHashCode(DispositionInfo obj) => (obj.SecurityIdentifier ?? string.Empty).GetHashCode() ^ (obj.Name ?? string.Empty).GetHashCode();
    }
}

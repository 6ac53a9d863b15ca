/*
 * Data contracts carrying a machine's users as two separate lists, dispositions and identities,
 * for DataContract serialization; the classes only hold values and check nothing.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dns.Services.Entities
{
    /// <summary>The users of this machine as the cloud knows them.</summary>
    [DataContract]
    public class PrincipalInfo
    {
        /// <summary>
        /// Either list stays null after deserialization when the data leaves it out, since nothing
        /// here gives it a default.
        /// </summary>
        [DataMember] public IList<DispositionInfo> Dispositions { get; set; }
        [DataMember] public IList<IdentityData> Identities { get; set; }
    }

    [DataContract]
    public class DispositionInfo
    {
        /// <summary>
        /// DataContractSerializer does not call constructors when reading, so this one serves only
        /// code that builds an instance; count is not range-checked.
        /// </summary>
        public DispositionInfo(string name, DispositionStates state, int count)
        {
            Name = name;
            State = state;
            Count = count;
        }

        [DataMember] public string Name { get; set; }
        [DataMember] public DispositionStates State { get; set; }
        [DataMember] public int Count { get; set; }
    }

    [DataContract]
    public class IdentityData
    {
        [DataMember] public IdentityTypes Type { get; set; }
        [DataMember] public IdentityStates State { get; set; }
        [DataMember] public string SecurityIdentifier { get; set; }
        [DataMember] public uint SessionIdentifier { get; set; }
        [DataMember] public string LocalUserName { get; set; }
        [DataMember] public string LocalEmailAddress { get; set; }
        [DataMember] public string RemoteEmailAddress { get; set; }
        [DataMember] public bool IsMainIdentity { get; set; }
        [DataMember] public ProtectionStates ProtectionState { get; set; }
    }
}

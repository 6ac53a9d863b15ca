/*
 * Groups identity and disposition records: PrincipalInfo pairs a list of each, stored as passed.
 * DispositionData gets its fields through its constructor, while IdentityData has only settable
 * properties and so is filled by setting them one by one or with an initializer. Both override
 * ToString to print every field as Name=Value pairs separated by spaces.
 */
using System.Collections.Generic;

namespace Api.Messages.Events
{
    public class PrincipalInfo
    {
        /// <summary>
        /// Both lists are kept by reference, so later changes to the caller's lists show through
        /// here.
        /// </summary>
        public PrincipalInfo(List<IdentityData> identities, List<DispositionData> dispositions)
        {
            Identities = identities;
            Dispositions = dispositions;
        }

        public List<DispositionData> Dispositions { get; set; }
        public List<IdentityData> Identities { get; set; }
    }

    public class DispositionData
    {
        public override string ToString()
        {
            // Fields Sales, Explicit, 3 and S1 print as Name=Sales Type=Explicit Count=3
            // SecurityIdentifier=S1; a null string prints as empty.
            return $"Name={Name} Type={Type} Count={Count} SecurityIdentifier={SecurityIdentifier}";
        }

        /// <summary>
        /// The secureIdent argument ends up in SecurityIdentifier.
        /// </summary>
        public DispositionData(string name, DispositionTypes type, int count, string secureIdent)
        {
            Name = name;
            Type = type;
            Count = count;
            SecurityIdentifier = secureIdent;
        }

        public string Name { get; set; }
        public DispositionTypes Type { get; set; }
        public int Count { get; set; }
        public string SecurityIdentifier { get; set; }
    }

    public class IdentityData
    {
        public override string ToString()
        {
            // The text is built from two interpolated strings joined by +, the second starting
            // with a space so LocalUsername stays apart from SessionIdentifier.
            return
                $"Type={Type} State={State} SecurityIdentifier={SecurityIdentifier} SessionIdentifier={SessionIdentifier}" +
                $" LocalUsername={LocalUserName} LocalEmailAddress={LocalEmailAddress} RemoteEmailAddress={RemoteEmailAddress} IsMainDisposition={IsMainDisposition} ProtectionState={ProtectionState}";
        }

        public IdentityTypes Type { get; set; }
        public IdentityStates State { get; set; }
        public string SecurityIdentifier { get; set; }
        public uint SessionIdentifier { get; set; }
        public string LocalUserName { get; set; }
        public string LocalEmailAddress { get; set; }
        public string RemoteEmailAddress { get; set; }
        public bool IsMainDisposition { get; set; }
        public ProtectionStates ProtectionState { get; set; }
    }
}

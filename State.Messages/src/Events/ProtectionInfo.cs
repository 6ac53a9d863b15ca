/*
 * Data contract holding eight boolean flags, each marked as a data member so the
 * DataContractSerializer writes and reads it.
 */
using System.Runtime.Serialization;

namespace State.Messages.Events
{
    /// <summary>
    /// With DataContract present, only DataMember-marked members are serialized, so a new property
    /// needs the attribute too.
    /// </summary>
    [DataContract]
    public class ProtectionInfo
    {
        [DataMember]
        public bool CustomerValid { get; set; }
        [DataMember]
        public bool ForceDisabled { get; set; }
        [DataMember]
        public bool DisablePasswordOk { get; set; }
        [DataMember]
        public bool HasEverBeenProtected { get; set; }
        [DataMember]
        public bool CertificatesOk { get; set; }
        [DataMember]
        public bool InternetConnected { get; set; }
        [DataMember]
        public bool InCaptivePortal { get; set; }
        [DataMember]
        public bool AbleToService { get; set; }
    }
}

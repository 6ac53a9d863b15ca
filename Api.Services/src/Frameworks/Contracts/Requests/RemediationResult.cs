using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Requests
{
    /// <summary>
    /// Represents a DLP remediation result.
    /// </summary>
    [DataContract]
    public class RemediationResult
    {
        /// <summary>
        /// Gets or sets the algorithm of the hash.
        /// </summary>
        [DataMember(Name = "fileHashType")]
        public string HashType { get; set; }

        /// <summary>
        /// Gets or sets the base-64 hash value.
        /// </summary>
        [DataMember(Name = "fileHash")]
        public string Hash { get; set; }

        /// <summary>
        /// Gets or sets the disposition status.
        /// </summary>
        [DataMember(Name = "remediationResult")]
        public string Result { get; set; }

        /// <summary>
        /// Gets or sets the time the remediation ran.
        /// </summary>
        [DataMember(Name = "remediatedOn")]
        public string RemediatedOn { get; set; }

        /// <summary>
        /// Gets or sets the facility to where files were exfiltrated.
        /// </summary>
        [DataMember(Name = "remediatedFrom")]
        public string RemediatedFrom { get; set; }

        /// <summary>
        /// Gets or sets the file name.
        /// </summary>
        [DataMember(Name = "filename")]
        public string FileName { get; set; }

        /// <summary>
        /// Gets or sets the incident identifier.
        /// </summary>
        [DataMember(Name = "incidentId")]
        public string Incident { get; set; }
    }
}

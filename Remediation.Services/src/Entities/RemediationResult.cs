/*
 * Data contract for the outcome of remediating one hash. It records the hash type and value, the
 * state reached, when and where it happened, the file name and the incident.
 */
using System;
using System.Runtime.Serialization;

namespace Remediation.Services.Entities
{
    [DataContract]
    public class RemediationResult
    {
        [DataMember]
        public string HashType { get; set; }

        [DataMember]
        public string Hash { get; set; }

        [DataMember]
        public ResultStates Result { get; set; }

        [DataMember]
        public DateTime? RemediatedOn { get; set; }

        [DataMember]
        public string RemediatedFrom { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string Incident { get; set; }
    }

    /// <summary>In the order of Api.Messages.Entities.RemediationResultState.</summary>
    public enum ResultStates
    {
        /// <summary>
        /// Success is 0, the default value, so a new result reads Success until Result is set.
        /// </summary>
        Success,
        NotFound,
        Failed
    }
}

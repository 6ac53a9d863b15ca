/*
 * Describes remediation outcomes: one record per file hash with its result state, and a per-user
 * grouping that holds an array of those records.
 */
using System;

namespace Api.Messages.Entities
{
    public class RemediationResultData
    {
        public string HashType { get; set; }
        public string Hash { get; set; }
        public RemediationResultState Result { get; set; }
        /// <summary>
        /// Nullable, so a record can carry no remediation time.
        /// </summary>
        public DateTime? RemediatedOn { get; set; }
        public string RemediatedFrom { get; set; }
        public string FileName { get; set; }
        public string Incident { get; set; } // OPTIONAL
    }

    public class RemediationUserResultData
    {
        public string User { get; set; }
        public RemediationResultData[] Results { get; set; }
    }
}

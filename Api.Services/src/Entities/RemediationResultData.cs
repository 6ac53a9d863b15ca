/*
 * Describes the outcome of one file remediation: the file's hash and hash type, the result state,
 * the file name, the incident, and where and when it was remediated.
 */
using System;

namespace Api.Services.Entities
{
    public class RemediationResultData
    {
        #region Public Properties...
        public String HashType { get; set; }

        public String Hash { get; set; }

        public RemediationResultState Result { get; set; }

        public String RemediatedOn { get; set; }

        public String RemediatedFrom { get; set; }

        public String FileName { get; set; }

        public String Incident { get; set; }
        #endregion
    }
}

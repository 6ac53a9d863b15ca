using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Requests
{
    /// <summary>
    /// Represents a packaged remediation request.
    /// </summary>
    [DataContract]
    public sealed class RemediationResultRequest
    {
        /// <summary>
        /// Gets or sets the device name.
        /// </summary>
        [DataMember(Name = "machineName")]
        public string MachineName { get; set; }

        /// <summary>
        /// Gets or sets the event details to query.
        /// </summary>
        [DataMember(Name = "userResults")]
        public RemediationUserResult[] UserResults { get; set; }
    }
}

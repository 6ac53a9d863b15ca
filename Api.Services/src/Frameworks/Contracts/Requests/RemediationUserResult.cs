using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Requests
{
    /// <summary>
    /// Represents a result per user.
    /// </summary>
    [DataContract]
    public class RemediationUserResult
    {
        /// <summary>
        /// Gets or sets the user who had the event occur.
        /// </summary>
        [DataMember(Name = "deviceUser")]
        public string User { get; set; }

        /// <summary>
        /// Gets or sets the encoded event details, which include
        /// disposition details for the remediation.
        /// </summary>
        [DataMember(Name = "results")]
        public RemediationResult[] Results { get; set; }
    }
}

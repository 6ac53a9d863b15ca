using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Requests
{
    /// <summary>
    /// Represents a packaged remediation request.
    /// </summary>
    [DataContract]
    public sealed class RemediationHashRequest
    {
        /// <summary>
        /// Gets or sets the users to impact. This is a list of email
        /// addresses.
        /// </summary>
        [DataMember(Name = "users")]
        public string[] Users { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether all users on an endpoint
        /// should be impacted.
        /// </summary>
        [DataMember(Name = "includeAll")]
        public bool IncludeAll { get; set; }
    }
}

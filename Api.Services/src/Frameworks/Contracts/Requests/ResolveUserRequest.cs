using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Requests
{
    /// <summary>
    /// Represents a request to resolve a Symantec user identifier.
    /// </summary>
    [DataContract]
    public sealed class ResolveUserRequest
    {
        /// <summary>
        /// Gets or sets the email address.
        /// </summary>
        [DataMember(Name = "emailAddress")]
        public string EmailAddress { get; set; }
    }
}

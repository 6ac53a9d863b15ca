using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Requests
{
    /// <summary>
    /// Represents a request to generate an enrollment cookie.
    /// </summary>
    [DataContract]
    public sealed class EnrollmentCookieRequest
    {
        /// <summary>
        /// Gets or sets the email address, which identifies the user.
        /// </summary>
        [DataMember(Name = "emailAddress")]
        public string Email { get; set; }
    }
}

using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates an HTTP response returned from an API call.
    /// </summary>
    [DataContract]
    public sealed class EnrollmentCookieResponse
    {
        /// <summary>
        /// Gets the email address of the user
        /// </summary>
        [DataMember(Name = "emailAddress")]
        public string EmailAddress { get; set; }

        /// <summary>
        /// Gets the content of the cookie provided in the response.
        /// </summary>
        [DataMember(Name = "cookie")]
        public string Cookie { get; set; }
    }
}

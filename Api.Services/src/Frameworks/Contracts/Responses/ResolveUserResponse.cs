using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates an HTTP response returned from an API call.
    /// </summary>
    [DataContract]
    public sealed class ResolveUserResponse
    {
        /// <summary>
        /// Gets the identifier for a user associated with the user name used to authenticate the request.
        /// </summary>
        [DataMember(Name = "emailAddress")]
        public string EmailAddress { get; set; }

        /// <summary>
        /// Gets the status code for result of operation to resolver email address associated with the authenticated user name.
        /// </summary>
        [DataMember(Name = "status")]
        public string Status { get; set; }
    }
}

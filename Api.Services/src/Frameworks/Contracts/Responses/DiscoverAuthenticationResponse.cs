using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates data returned from an HTTP discover API call.
    /// </summary>
    [DataContract]
    public sealed class DiscoverAuthenticationResponse
    {
        /// <summary>
        /// Gets the region object containing information about the framework.
        /// </summary>
        [DataMember(Name = "region")]
        public DiscoverAuthenticationResponseData Region { get; set; }

        /// <summary>
        /// Gets the email address returned in the response.
        /// </summary>
        [DataMember(Name = "emailAddress")]
        public string EmailAddress { get; set; }
        
        /// <summary>
        /// Gets the authentication methods returned in the response.
        /// </summary>
        [DataMember(Name = "authenticate")]
        public string[] AuthenticationMethods { get; set; }
    }
}

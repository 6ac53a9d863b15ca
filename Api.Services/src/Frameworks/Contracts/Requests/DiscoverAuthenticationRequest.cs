using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Requests
{
    /// <summary>
    /// Represents a GMS request.
    /// </summary>
    [DataContract]
    public sealed class DiscoverAuthenticationRequest
    {
        /// <summary>
        /// Gets or sets the customer SGtoken. This can be obtained via the
        /// Symantec Data Loss Detection virtual appliance.
        /// </summary>
        [DataMember(Name = "swgToken")]
        public string CustomerToken { get; set; }

        /// <summary>
        /// Gets or sets the user email address, which identifies the user
        /// to enroll.
        /// </summary>
        [DataMember(Name = "emailAddress")]
        public string EmailAddress { get; set; }
    }
}

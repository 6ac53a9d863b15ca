using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Requests
{
    /// <summary>
    /// Encapsulates the status data of a user on the endpoint.
    /// </summary>
    [DataContract]
    public class EndpointStatusUserLists
    {
        /// <summary>
        /// Gets the username of the user.
        /// </summary>
        [DataMember(Name = "username")]
        public string UserName { get; set; }

        /// <summary>
        /// Gets the type of the user.
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; set; }

        /// <summary>
        /// Gets the status of the user.
        /// </summary>
        [DataMember(Name = "status")]
        public string Status { get; set; }

        /// <summary>
        /// Gets the user identifier.
        /// </summary>
        [DataMember(Name = "uid")]
        public string UId { get; set; }
    }
}

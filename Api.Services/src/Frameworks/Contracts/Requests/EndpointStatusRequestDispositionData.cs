using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Requests
{
    /// <summary>
    /// Represents user-disposition advice for an endpoint device status.
    /// </summary>
    [DataContract]
    public sealed class EndpointStatusRequestDispositionData
    {
        /// <summary>
        /// Gets or sets the user name.
        /// </summary>
        [DataMember(Name = "username")]
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the type of remediation.
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the remediation count.
        /// </summary>
        [DataMember(Name = "count")]
        public int Count { get; set; }
    }
}

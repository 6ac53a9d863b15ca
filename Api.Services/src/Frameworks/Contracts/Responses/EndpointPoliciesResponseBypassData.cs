using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates one of several records returned within a EndpointPoliciesResponse.
    /// </summary>
    [DataContract]
    public sealed class EndpointPoliciesResponseBypassData
    {
        /// <summary>
        /// Gets the description of what the http bypass is.
        /// </summary>
        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets the host value provided in the response.
        /// </summary>
        [DataMember(Name = "host")]
        public string Host { get; set; }

        /// <summary>
        /// Gets the ip value provided in the response.
        /// </summary>
        [DataMember(Name = "ipAddress")]
        public string Ip { get; set; }

        /// <summary>
        /// Gets the url value provided in the response.
        /// </summary>
        [DataMember(Name = "url")]
        public string Url { get; set; }
    }
}

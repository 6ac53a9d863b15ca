using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates an HTTP response returned from an API call.
    /// </summary>
    [DataContract]
    public sealed class EndpointPoliciesResponse
    {
        /// <summary>
        /// Gets the bypass data provided in the response.
        /// </summary>
        [DataMember(Name = "bypass")]
        public EndpointPoliciesResponseBypassData[] Bypass { get; set; }

        /// <summary>
        /// Gets the service ip addresses provided in the response.
        /// </summary>
        [DataMember(Name = "evraniaIps")]
        public string[] EvraniaIps { get; set; }
    }
}

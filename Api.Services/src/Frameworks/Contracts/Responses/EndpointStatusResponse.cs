using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates an HTTP response returned from an API call.
    /// </summary>
    [DataContract]
    public sealed class EndpointStatusResponse
    {
        /// <summary>
        /// Gets the success flag of the status request.
        /// </summary>
        [DataMember(Name = "success")]
        public bool Result { get; set; }

        /// <summary>
        /// Gets the identifier provided in the response.
        /// </summary>
        [DataMember(Name = "id")]
        public string Identifier { get; set; }
    }
}

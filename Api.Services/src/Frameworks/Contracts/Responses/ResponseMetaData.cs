using System.Net;
using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates the meta data associated with an API HTTP response.
    /// </summary>
    [DataContract]
    public sealed class ResponseMetaData
    {
        /// <summary>
        /// Gets the HTTP status of the response.
        /// </summary>
        [DataMember(Name = "status")]
        public HttpStatusCode Status { get; set; }
    }
}

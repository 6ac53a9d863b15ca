using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates an HTTP response returned from an API call.
    /// </summary>
    [DataContract]
    public sealed class RemediationResultResponse
    {
        /// <summary>
        /// Gets the success flag of the request.
        /// </summary>
        [DataMember(Name = "success")]
        public bool Result { get; set; }
    }
}

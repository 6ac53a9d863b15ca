using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates an HTTP response returned from an API call.
    /// </summary>
    [DataContract]
    public sealed class UploadLogFileResponse
    {
        /// <summary>
        /// Gets the success flag of the upload request.
        /// </summary>
        [DataMember(Name = "success")]
        public bool Result { get; set; }
    }
}

using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Requests
{
    /// <summary>
    /// Represents a request to upload a log file.
    /// </summary>
    [DataContract]
    public sealed class UploadLogFileRequest
    {
        /// <summary>
        /// Gets or sets the upload description.
        /// </summary>
        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the file name.
        /// </summary>
        [DataMember(Name = "fileName")]
        public string FileName { get; set; }

        /// <summary>
        /// Gets or sets the file size.
        /// </summary>
        [DataMember(Name = "fileSize")]
        public long FileSize { get; set; }

        /// <summary>
        /// Gets or sets the SHA-256 hash of the log file.
        /// </summary>
        [DataMember(Name = "sha256")]
        public string Hash { get; set; }
    }
}

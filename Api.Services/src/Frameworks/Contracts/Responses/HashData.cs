using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates one of several records returned within a RemediationHashResponse.
    /// </summary>
    [DataContract]
    public sealed class HashData
    {
        /// <summary>
        /// Gets the hashtype to be applied to the file for remediation.
        /// </summary>
        [DataMember(Name = "hashType")]
        public string Hashtype { get; set; }

        /// <summary>
        /// Gets the hash for the file in the request.
        /// </summary>
        [DataMember(Name = "hash")]
        public string Hash { get; set; }

        /// <summary>
        /// Gets the file size of the file in the request.
        /// </summary>
        [DataMember(Name = "fileSize")]
        public ulong FileSize { get; set; }

        /// <summary>
        /// Gets the date the file was created
        /// </summary>
        [DataMember(Name = "created")]
        public string Created { get; set; }

        /// <summary>
        /// Gets the date the file was expired
        /// </summary>
        [DataMember(Name = "expired")]
        public string Expired { get; set; }

        /// <summary>
        /// Gets the incidentId of the file.
        /// </summary>
        [DataMember(Name = "incidentId")]
        public string IncidentId { get; set; }
    }
}

using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates an HTTP response returned from an API call.
    /// </summary>
    [DataContract]
    public sealed class RemediationHashResponse
    {
        /// <summary>
        /// Gets the user hash data of the request.
        /// </summary>
        [DataMember(Name = "userHashes")]
        public RemediationUser[] UserHashes { get; set; }

        /// <summary>
        /// Gets the hash data to send to each user in the request.
        /// </summary>
        [DataMember(Name = "hashesForAll")]
        public HashData[] AllHashes { get; set; }
    }
}

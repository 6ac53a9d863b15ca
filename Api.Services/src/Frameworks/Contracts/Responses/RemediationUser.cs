using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates one of several records returned within a RemediationHashResponse.
    /// </summary>
    [DataContract]
    public sealed class RemediationUser
    {
        /// <summary>
        /// Gets the email address of the user in the request.
        /// </summary>
        [DataMember(Name = "user")]
        public string User { get; set; }

        /// <summary>
        /// Gets the hash data for the file for the user in the request.
        /// </summary>
        [DataMember(Name = "hashes")]
        public HashData[] Hashes { get; set; }
    }
}

using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates data returned within a EndpointSettingsResponse.
    /// </summary>
    [DataContract]
    public class EndpointSettingsResponseRemovalData
    {
        /// <summary>
        /// Gets the hash provided in the response.
        /// </summary>
        [DataMember(Name = "hash")]
        public string Hash { get; set; }

        /// <summary>
        /// Gets the salt provided in the response.
        /// </summary>
        [DataMember(Name = "salt")]
        public string Salt { get; set; }

        /// <summary>
        /// Gets the number of hash iterations provided in the response.
        /// </summary>
        [DataMember(Name = "hashIterations")]
        public uint Iterations { get; set; }
    }
}

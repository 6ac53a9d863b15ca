using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates data returned within a DiscoverAuthenticationResponse.
    /// </summary>
    [DataContract]
    public sealed class DiscoverAuthenticationResponseData
    {
        /// <summary>
        /// Gets the name of the region provided in the response.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets the code of the region provided in the response.
        /// </summary>
        [DataMember(Name = "code")]
        public string Code { get; set; }

        /// <summary>
        /// Gets the api host name provided in the response.
        /// </summary>
        [DataMember(Name = "api")]
        public string ApiHost { get; set; }

        /// <summary>
        /// Gets the adminconsole URL provided in the response.
        /// </summary>
        [DataMember(Name = "adminConsole")]
        public string AdconUrl { get; set; }

        /// <summary>
        /// Gets the Evrania portal URL provided in the response.
        /// </summary>
        [DataMember(Name = "mpp")]
        public string PortalUrl { get; set; }
    }
}

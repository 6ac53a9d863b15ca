using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates one of potentially many pieces of failure data returned within a Response object.
    /// </summary>
    [DataContract]
    public sealed class ResponseFailureData
    {
        /// <summary>
        /// Gets the identifier/key of the failure object that is part of the response.
        /// </summary>
        [DataMember(Name = "key", IsRequired = false)]
        public object Key { get; set; }

        /// <summary>
        /// Gets the response failure object errors that are part of the response.
        /// </summary>
        [DataMember(Name = "errors")]
        public IEnumerable<ResponseErrorData> Errors { get; set; }
    }
}

using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates an HTTP response returned from an API call.
    /// </summary>
    /// <typeparam name="TResponse">The type of the expected response object.</typeparam>
    [DataContract]
    internal class Response<TResponse>
    {
        /// <summary>
        /// Gets the response data that is part of the HTTP response.
        /// </summary>
        [DataMember(Name = "data")]
        public IEnumerable<TResponse> Data { get; set; }

        /// <summary>
        /// Gets the <see cref="ResponseMetaData"/> that is part of the HTTP response.
        /// </summary>
        [DataMember(Name = "meta")]
        public ResponseMetaData Meta { get; set; }

        /// <summary>
        /// Gets the <see cref="ResponseFailureData"/> that is part of the HTTP response.
        /// </summary>
        [DataMember(Name = "fail", IsRequired = false)]
        public IEnumerable<ResponseFailureData> Failures { get; set; }
    }
}

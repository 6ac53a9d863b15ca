using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Requests
{
    /// <summary>
    /// Represents a basic GMS request.
    /// </summary>
    /// <typeparam name="TRequest">The type of the request.</typeparam>
    [DataContract]
    internal class Request<TRequest>
    {
        /// <summary>
        /// Gets or sets the GMS request data.
        /// </summary>
        [DataMember(Name = "data")]
        public IEnumerable<TRequest> Data { get; set; }
    }
}

using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Evrania.Services.Windows.CloudClient.Api.Data
{
    /// <summary>
    /// Typical structure of XDK Core v2.0 API responses.
    /// </summary>
    /// <typeparam name="TData">Type of the returned objects.</typeparam>
    [DataContract]
    public sealed class ApiV2ResponseRaw<TData>
    {
        /// <summary>
        /// Collection containing returned object.
        /// </summary>
        [DataMember(Name = "data")]
        public IEnumerable<TData> Data { get; set; }

        /// <summary>
        /// Metadata - containing (among other things) status code of the response.
        /// </summary>
        [DataMember(Name = "meta")]
        public ApiMetaRaw Meta { get; set; }

        /// <summary>
        /// The list of failures. 
        /// There is one item on the list per each request item that failed.
        /// It is possible that the whole request failed, only succeeded partially or fully succeeded.
        /// </summary>
        [DataMember(Name = "fail", IsRequired = false)]
        public IEnumerable<ApiFailureRaw> Failures { get; set; }
    }
}

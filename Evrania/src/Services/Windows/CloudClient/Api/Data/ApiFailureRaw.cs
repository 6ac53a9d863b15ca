/*
 * Maps one entry of the response's fail list: an optional key of any JSON type, plus its
 * ApiErrorRaw errors.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Evrania.Services.Windows.CloudClient.Api.Data
{
    [DataContract]
    public sealed class ApiFailureRaw
    {
        [DataMember(Name = "key", IsRequired = false)]
        public object Key { get; set; }

        [DataMember(Name = "errors")]
        public IEnumerable<ApiErrorRaw> Errors { get; set; }
    }
}

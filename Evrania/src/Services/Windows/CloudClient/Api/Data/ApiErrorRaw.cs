/*
 * Data-contract shape of one error entry in an API failure: the failing field, an error code, a
 * message and a retryable flag.
 */
using System.Runtime.Serialization;

namespace Evrania.Services.Windows.CloudClient.Api.Data
{
    [DataContract]
    public sealed class ApiErrorRaw
    {
        [DataMember(Name = "field")]
        public string Field { get; set; }

        [DataMember(Name = "code")]
        public string Code { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "retryable")]
        public bool Retryable { get; set; }
    }
}

/*
 * Holds the response meta block, whose numeric status deserializes straight into HttpStatusCode.
 */
using System.Net;
using System.Runtime.Serialization;

namespace Evrania.Services.Windows.CloudClient.Api.Data
{
    [DataContract]
    public sealed class ApiMetaRaw
    {
        [DataMember(Name = "status")]
        public HttpStatusCode Status { get; set; }
    }
}

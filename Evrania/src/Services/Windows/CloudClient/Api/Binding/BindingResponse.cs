/*
 * Serialization contracts for an error entry and a status block of a bindings response, with each
 * property tied to its wire key by the DataMember name.
 */
using System;

using Evrania.Services.Windows.Interfaces.Data.Authentication;

using Evrania.Services.Windows.CloudClient.Api.Exceptions;
using System.Runtime.Serialization;


namespace Evrania.Services.Windows.CloudClient.Api.Binding
{
    /// <summary>
    /// Response wrapper for the bindings request.
    /// </summary>
    [DataContract]
    class BindingResponseErrorRaw
    {
        [DataMember( Name = "code" )]
        public String Code { get; set; }
        [DataMember( Name = "message" )]
        public String Message { get; set; }
        /// <summary>
        /// Kept as a string, so the value is stored as received and not converted to a boolean.
        /// </summary>
        [DataMember( Name = "retryable" )]
        public String Retryable { get; set; }
    }

    [DataContract]
    class BindingResponseMetaRaw
    {
        [DataMember( Name = "status" )]
        public String Status { get; set; }
    }
}

/*
 * Serialization contracts for a SAML response. SamlResponseRawV2 holds the successful entries, the
 * failed entries and a status block. Each failure pairs its error list with the entry it concerns,
 * and each entry carries an identity provider URL and a SAML post target.
 */
using System;

using Evrania.Services.Windows.Interfaces.Data.Authentication;

using Evrania.Services.Windows.CloudClient.Api.Exceptions;
using System.Runtime.Serialization;


namespace Evrania.Services.Windows.CloudClient.Api.Data
{
    /// <summary>
    /// Error entry of the SAML response.
    /// </summary>
    [DataContract]
    class SamlResponseErrorRaw
    {
        [DataMember( Name = "code" )] 
        public String Code { get; set; }
        [DataMember( Name = "message" )]
        public String Message { get; set; }
        [DataMember( Name = "retryable" )]
        public String Retryable { get; set; }
    }

    [DataContract]
    class SamlResponseMetaRaw
    {
        [DataMember( Name = "status" )]
        public String Status { get; set; }
    }
    
    /// <summary>
    /// Failure entry of the SAML response.
    /// </summary>
    [DataContract]
    class SamlResponseFailRaw
    {
        [DataMember( Name = "errors" )]
        public SamlResponseErrorRaw[] Errors { get; set; }
        /// <summary>
        /// Uses the same SamlResponseRaw shape as the successful data, so a failure carries the
        /// idpUrl and samlPostTarget it refers to.
        /// </summary>
        [DataMember( Name = "key" )]
        public SamlResponseRaw Key { get; set; }
    }

    [DataContract]
    class SamlResponseRawV2
    {
        [DataMember( Name = "data")]
        public SamlResponseRaw[] DataRaw { get; set; }
        [DataMember( Name = "fail" )]
        public SamlResponseFailRaw[] FailRaw { get; set; }
        [DataMember( Name = "meta" )]
        public SamlResponseMetaRaw MetaRaw { get; set; }
    }

    
    [DataContract]
    class SamlResponseRaw
    {
        [DataMember( Name = "idpUrl" )]
        public String IdpUrl { get; set; }

        /// <summary>
        /// The wire key is samlPostTarget, but callers read it through the name ExpectedRedirect.
        /// </summary>
        [DataMember( Name = "samlPostTarget" )]
        public String ExpectedRedirect { get; set; }
    }
}

using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Api.Messages.Events
{
    /// <summary>
    /// All members are plain strings, so certificates and key arrive in text form and are parsed by
    /// the receiver.
    /// </summary>
    [DataContract]
    public class CertificateEventInfo
    {
        /// <summary>
        /// X.509 certificate
        /// </summary>
        [DataMember]
        public string Public { get; set; }

        /// <summary>
        /// List of intermedite X.509 certificates
        /// </summary>
        [DataMember]
        public string Intermediates { get; set; }

        /// <summary>
        /// RSA Private key
        /// </summary>
        [DataMember]
        public string PrivateKey { get; set; }

        /// <summary>
        /// List of authority URLs
        /// </summary>
        [DataMember]
        public List<string> Authority { get; set; }
    }
}

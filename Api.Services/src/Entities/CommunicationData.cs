/*
 * Bundles all sections exchanged as one data-contract message: context, protection state, product,
 * certificate, addresses, policy and settings, plus a DNS availability flag. The KnownType
 * attributes register each section type with the serializer.
 */
using System.Runtime.Serialization;


namespace Api.Services.Entities
{
    [DataContract]
    [KnownType(typeof(ContextData))]
    [KnownType(typeof(ProtectionStates))]
    [KnownType(typeof(ProductInfo))]
    [KnownType(typeof(CertificateInfo))]
    [KnownType(typeof(AddressInfo))]
    [KnownType(typeof(PolicyInfo))]
    [KnownType(typeof(SettingsInfo))]
    public class CommunicationData
    {
        #region Constructors...
        /// <summary>
        /// Every section starts null and DnsServerAvailable starts false until they are set.
        /// </summary>
        public CommunicationData() { }
        #endregion


        #region Public Properties...
        [DataMember]
        public ContextData Context { get; set; }

        [DataMember]
        public ProtectionStates Protection { get; set; }

        [DataMember]
        public ProductInfo Product { get; set; }

        [DataMember]
        public CertificateInfo Certificate { get; set; }

        [DataMember]
        public AddressInfo Address { get; set; }

        [DataMember]
        public PolicyInfo Policy { get; set; }

        [DataMember]
        public SettingsInfo Settings { get; set; }

        [DataMember]
        public bool DnsServerAvailable { get; set; }
        #endregion
    }
}

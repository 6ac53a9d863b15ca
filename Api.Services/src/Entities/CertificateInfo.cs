/*
 * Carries a certificate bundle, its expiry time and related account details for data-contract
 * serialization, and answers whether it has expired or will expire soon.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace Api.Services.Entities
{
    [DataContract]
    public class CertificateInfo
    {
        #region Constructors...
        public CertificateInfo() { }
        #endregion


        #region Mutable Properties...
        [DataMember]
        public String Public { get; set; }

        [DataMember]
        public String Intermediates { get; set; }

        [DataMember]
        public DateTime Expiration { get; set; }

        [DataMember]
        public String PrivateKey { get; set; }

        [DataMember]
        public List<String> Authority { get; set; }

        /// <summary>
        /// New instances start at 2, and deserialized data can replace this value.
        /// </summary>
        [DataMember]
        public int Version { get; set; } = 2;

        [DataMember]
        public String AccountCode { get; set; }

        [DataMember]
        public String Token { get; set; }

        /// <summary>
        /// IsDueToExpire reads this as minutes, so 30 gives a half-hour warning window.
        /// </summary>
        [DataMember]
        public int DueToExpirePeriod { get; set; } = 30;

        [DataMember]
        public String DeviceIdentifier { get; set; }
        #endregion
        

        #region Public Methods...
        /// <summary>
        /// The comparison uses ticks only, so Expiration is expected to hold a UTC time; the exact
        /// instant of expiry already counts as expired.
        /// </summary>
        public bool IsExpired() => DateTime.UtcNow >= Expiration;

        /// <summary>
        /// With Expiration at 12:00 UTC and the default 30, this returns true from 11:30 UTC onward
        /// and stays true after expiry.
        /// </summary>
        public bool IsDueToExpire() => DateTime.UtcNow >= Expiration - TimeSpan.FromMinutes(DueToExpirePeriod);
        #endregion
    }
}

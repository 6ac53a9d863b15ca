/*
 * Serializable policy section that holds domain and IP bypass lists, a further IP list and the
 * time the policy was last updated.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace Api.Services.Entities
{
    [DataContract]
    public class PolicyInfo
    {
        #region Constructors...
        public PolicyInfo(
            List<String> domainBypasses,
            List<String> ipBypasses,
            List<String> evraniaIps,
            DateTime updated)
        {
            // The lists are stored by reference, not copied, so any later changes the caller makes
            // to them show through here.
            DomainBypasses = domainBypasses;
            IpBypasses = ipBypasses;
            EvraniaIps = evraniaIps;
            Updated = updated;
        }
        #endregion


        #region Public Properties...
        [DataMember]
        public List<String> DomainBypasses { get; set; }
        
        [DataMember]
        public List<String> IpBypasses { get; set; }
        
        [DataMember]
        public List<String> EvraniaIps { get; set; }
        
        /// <summary>
        /// The value comes from the constructor; nothing here sets or checks its DateTimeKind.
        /// </summary>
        [DataMember]
        public DateTime Updated { get; set; }
        #endregion
    }
}

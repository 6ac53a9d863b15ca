/*
 * Serializable address entry that pairs an IP and a host name with an integer priority.
 */
using System;
using System.Runtime.Serialization;


namespace Api.Services.Entities
{
    [DataContract]
    public class AddressData
    {
        #region Public Properties...
        [DataMember]
        public String Ip { get; set; }

        [DataMember]
        public String Host { get; set; }

        [DataMember]
        public Int32 Priority { get; set; }
        #endregion


        #region Overrides...
        public override String ToString() => String.Format("IP= {0} Host= {1} Priority= {2}", Ip, Host, Priority);
        #endregion
    }
}

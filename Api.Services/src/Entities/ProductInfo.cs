/*
 * Serializable product section that records a version string and the time it was updated.
 */
using System;
using System.Runtime.Serialization;


namespace Api.Services.Entities
{
    [DataContract]
    public class ProductInfo
    {
        #region Constructors...
        public ProductInfo(String version, DateTime updated)
        {
            Version = version;
            Updated = updated;
        }
        #endregion
        

        #region Public Properties...
        /// <summary>
        /// A free-form string that nothing here parses or compares.
        /// </summary>
        [DataMember]
        public String Version { get; set; }

        [DataMember]
        public DateTime Updated { get; set; }
        #endregion
    }
}

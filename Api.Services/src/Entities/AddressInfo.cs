/*
 * Groups a client's AddressData entries under one client string for data-contract serialization,
 * and serves as the Address section of CommunicationData.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace Api.Services.Entities
{
    [DataContract]
    [KnownType(typeof(AddressData))]
    public class AddressInfo
    {
        #region Constructors...
        public AddressInfo(String client, IList<AddressData> addresses)
        {
            Client = client;
            // The list is stored by reference, so later changes the caller makes to it show up
            // here.
            Addresses = addresses;
        }
        #endregion


        #region Public Properties...
        [DataMember]
        public String Client { get; set; }

        [DataMember]
        public IList<AddressData> Addresses { get; set; }
        #endregion
    }
}

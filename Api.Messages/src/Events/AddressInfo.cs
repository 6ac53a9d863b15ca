using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Api.Messages.Events
{
    /// <summary>
    /// With DataContractSerializer the constructor is not run on deserialisation, so Addresses
    /// comes only from the wire and may be null.
    /// </summary>
    [DataContract]
    public class AddressInfo
    {
        /// <summary>
        /// Create an address data container
        /// Using List to support future iterations potentially having more address data in the class
        /// </summary>
        /// <param name="addresses">Potential addresses for talking to the pds</param>
        public AddressInfo(List<AddressData> addresses)
        {
            Addresses = addresses;
        }

        /// <summary>
        /// List of potential addresses for talking to the pds
        /// </summary> 
        [DataMember]
        public List<AddressData> Addresses { get; set; }
    }
}

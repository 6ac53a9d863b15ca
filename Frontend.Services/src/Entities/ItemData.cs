/*
 * A key and value string pair. Both backing fields are data members, so both survive data-contract
 * serialization, and both setters go through the inherited SetProperty.
 */
using System.Runtime.Serialization;
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    [DataContract]
    public class ItemData : BindableBase
    {
        [DataMember]
        private string _key;
        [DataMember]
        private string _value;

        /// <summary>
        /// The items key.
        /// </summary>
        public string Key
        {
            get { return _key; }
            set { SetProperty(ref _key, value); }
        }
        /// <summary>
        /// The items value.
        /// </summary>
        public string Value
        {
            get { return _value; }
            set { SetProperty(ref _value, value); }
        }
    }
}

/*
 * One status row: section, name and description strings plus a Value typed as StatusInfoValueBase.
 * The subclasses of that type carry boolean, date, certificate or plain text content. All four
 * backing fields are data members and all setters go through SetProperty.
 */
using System.Runtime.Serialization;
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    [DataContract]
    public class StatusInfo : BindableBase
    {
        [DataMember]
        private string _section;
        [DataMember]
        private string _name;
        [DataMember]
        private string _description;

        /// <summary>
        /// Status section.
        /// </summary>
        public string Section
        {
            get { return _section; }
            set { SetProperty(ref _section, value); }
        }
        /// <summary>
        /// Status name.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { SetProperty(ref _name, value); }
        }
        /// <summary>
        /// Status description.
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { SetProperty(ref _description, value); }
        }

        /// <summary>
        /// Starts as an empty StatusInfoDefaultValue, so a new row's Value is not null until
        /// something assigns null.
        /// </summary>
        [DataMember]
        private StatusInfoValueBase _value = new StatusInfoDefaultValue();

        /// <summary>
        /// The actual status info value.
        /// </summary>
        public StatusInfoValueBase Value
        {
            get { return _value; }
            set { SetProperty(ref _value, value); }
        }
    }
}

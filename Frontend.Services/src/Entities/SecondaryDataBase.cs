/*
 * Base for secondary panels such as AboutData, AuthenticationData and ProtectionData. It provides
 * a serialized Title and IsAwaiting flag, both set through SetProperty, and a Close command left
 * out of serialization.
 */
using System.Runtime.Serialization;
using System.Windows.Input;
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    [DataContract]
    public class SecondaryDataBase : BindableBase, IActiveSecondaryData
    {
        [DataMember]
        private string _title;
        [DataMember]
        private bool _isAwaiting;

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        public bool IsAwaiting
        {
            get { return _isAwaiting; }
            set { SetProperty(ref _isAwaiting, value); }
        }

        [IgnoreDataMember]
        public ICommand Close { get; set; }
    }
}

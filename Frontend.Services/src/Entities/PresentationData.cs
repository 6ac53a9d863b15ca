/*
 * Top-level presentation state: a primary and a secondary data block, an Active property typed as
 * IActiveData (which both PrimaryData and SecondaryData implement), a device enrollment flag, a
 * nullable IE cookie flag and the tray TaskbarIcon. Only Primary, Secondary and the two flags are
 * data members.
 */
using System.Runtime.Serialization;
using System.Windows;
using Frontend.Services.Converters;
using Frontend.Services.Frameworks.Data;
using Frontend.Services.Localisations;
using Hardcodet.Wpf.TaskbarNotification;

namespace Frontend.Services.Entities
{
    [DataContract]
    public class PresentationData : BindableBase
    {
        [IgnoreDataMember]
        private IActiveData _active;

        [IgnoreDataMember]
        private TaskbarIcon _icon;

        public IActiveData Active
        {
            get { return _active; }
            set { SetProperty(ref _active, value); }
        }

        [DataMember]
        public PrimaryData Primary { get; set; }
        [DataMember]
        public SecondaryData Secondary { get; set; }
        [DataMember]
        public bool DeviceEnrollmentEnabled { get; set; }
        [DataMember]
        public bool? IECookiePresent { get; set; }
        /// <summary>
        /// The setter writes the field directly, without SetProperty.
        /// </summary>
        public TaskbarIcon Taskbar
        {
            get { return _icon; }
            set { _icon = value; }
        }
    }
}

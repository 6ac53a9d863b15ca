/*
 * Groups the secondary panels: authentication, two protection instances, protection menu, support,
 * diagnostics and about. Active is typed as IActiveSecondaryData, which SecondaryDataBase
 * implements, and so do AboutData, AuthenticationData and ProtectionData through it. Only About is
 * a data member; Active's field and the other panels are left out of serialization.
 */
using System.Runtime.Serialization;
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    [DataContract]
    public class SecondaryData : BindableBase, IActiveData
    {
        private IActiveSecondaryData _active;

        public IActiveSecondaryData Active
        {
            get { return _active; }
            set { SetProperty(ref _active, value); }
        }

        /// <summary>
        /// Authentication data.
        /// </summary>
        [IgnoreDataMember]
        public AuthenticationData Authentication { get; set; }
        /// <summary>
        /// Protection menu.
        /// </summary>
        [IgnoreDataMember]
        public ProtectionData Protection { get; set; }
        /// <summary>
        /// Protection user menu.
        /// </summary>
        [IgnoreDataMember]
        public ProtectionData ProtectionUser { get; set; }
        /// <summary>
        /// Protection menu.
        /// </summary>
        [IgnoreDataMember]
        public ProtectionMenuData ProtectionMenu { get; set; }
        /// <summary>
        /// Support menu
        /// </summary>
        [IgnoreDataMember]
        public SupportData Support { get; set; }
        /// <summary>
        /// Diagnostics data
        /// </summary>
        [IgnoreDataMember]
        public DiagnosticsData Diagnostics { get; set; }
        /// <summary>
        /// The only panel kept when this block is serialized.
        /// </summary>
        [DataMember]
        public AboutData About { get; set; }
    }
}

/*
 * Holds the main panel's state: protection status, user and system disable flags, the
 * authenticated user, disposition text and its visibility, device, authentication state, policy
 * update text and the navigation list. User, Disposition and AuthenticationState have private
 * setters. They change only through SetData, which derives them from a DispositionStates value, or
 * through Clone, which copies them from another instance. Both methods also rewrite the navigation
 * item whose Category is Authentication, so NavigationItems must be set and contain that item
 * before either runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using Frontend.Services.Converters;
using Frontend.Services.Frameworks.Data;
using Frontend.Services.Localisations;

namespace Frontend.Services.Entities
{
    [DataContract]
    public class PrimaryData : BindableBase, IActiveData
    {
        /// <summary>
        /// Nullable and starting at null, so it can hold no enum member at all.
        /// </summary>
        [DataMember]
        private ProtectionStates? _protectionState = null;
        [DataMember]
        private bool _isUserDisabled = false;
        [DataMember]
        private bool _isSystemDisabled = false;
        [DataMember]
        private string _user = null;
        [DataMember]
        private Visibility _dispositionVisibility = Visibility.Collapsed;
        [DataMember]
        private string _disposition = null;
        [DataMember]
        private string _device = null;
        [DataMember]
        private AuthenticationStates _authenticationState;
        [DataMember]
        private string _policyUpdated;
        [DataMember]
        private ObservableCollection<NavigationItem> _navigationItems;

        /// <summary>
        /// Protection status.
        /// </summary>
        public ProtectionStates? ProtectionState
        {
            get { return _protectionState; }
            set { SetProperty(ref _protectionState, value); }
        }

        /// <summary>
        /// User set protection state.
        /// </summary>
        public bool IsUserDisabled
        {
            get { return _isUserDisabled; }
            set { SetProperty(ref _isUserDisabled, value); }
        }

        /// <summary>
        /// System set protection state.
        /// </summary>
        public bool IsSystemDisabled
        {
            get { return _isSystemDisabled; }
            set { SetProperty(ref _isSystemDisabled, value); }
        }

        public string User
        {
            get { return _user; }
            private set{ SetProperty(ref _user, value); }
        }

        /// <summary>
        /// Authentication disposition.
        /// </summary>
        public string Disposition
        {
            get { return _disposition; }
            private set { SetProperty(ref _disposition, value); }
        }

        /// <summary>
        /// Visibility of the authentication image/name
        /// </summary>
        public Visibility DispositionVisibility
        {
            get { return _dispositionVisibility; }
            set { SetProperty(ref _dispositionVisibility, value); }
        }

        /// <summary>
        /// Authentication device.
        /// </summary>
        public string Device
        {
            get { return _device; }
            set { SetProperty(ref _device, value); }
        }

        /// <summary>
        /// Authentication status.
        /// </summary>
        public AuthenticationStates AuthenticationState
        {
            get { return _authenticationState; }
            private set { SetProperty(ref _authenticationState, value); }
        }

        public string PolicyUpdated
        {
            get { return _policyUpdated; }
            set { SetProperty(ref _policyUpdated, value); }
        }

        public ObservableCollection<NavigationItem> NavigationItems
        {
            get { return _navigationItems; }
            set { SetProperty(ref _navigationItems, value); }
        }

        /// <summary>
        /// Derives the displayed identity from a disposition. For Multiple, Disposition becomes
        /// Primary_MultiUsers formatted with count and User becomes null. For any other value,
        /// Disposition is the LocalisationsConverter text for the enum, or null if the converter
        /// returns null, User is name, and count is unused.
        /// </summary>
        public void SetData(string name, DispositionStates disposition, int count)
        {
            Disposition = disposition == DispositionStates.Multiple ? string.Format(Resources.Primary_MultiUsers, count) : new LocalisationsConverter().Convert(disposition, null, null, CultureInfo.CurrentCulture)?.ToString();
            User = disposition == DispositionStates.Multiple ? null : name;
            // An anonymous disposition hides the name and image entirely.
            DispositionVisibility = disposition == DispositionStates.Anonymous ? Visibility.Collapsed : Visibility.Visible;

            // Only Explicit counts as an authenticated user. Example: SetData("a", Multiple, 3)
            // gives the formatted text with 3, no user, a visible disposition, the Assumed state
            // and the SwitchUser caption.
            AuthenticationState = disposition == DispositionStates.Explicit ? AuthenticationStates.User : AuthenticationStates.Assumed;
            // Title and ToolTip both get the caption from GetAuthenticationCaption. First throws
            // InvalidOperationException if the list has no Authentication item.
            NavigationItems.First(n => n.Category == NavigationItemCategories.Authentication).Title = NavigationItems.First(n => n.Category == NavigationItemCategories.Authentication).ToolTip = GetAuthenticationCaption(disposition);
        }

        /// <summary>
        /// Serialized through an auto-property, unlike the field-based members above. Clone copies
        /// it.
        /// </summary>
        [DataMember]
        public DateTime? EnforceAuthEnableTime { get; set; }

        /// <summary>
        /// Copies another PrimaryData's state into this instance and keeps this instance's own
        /// NavigationItems collection. Device, IsUserDisabled and IsSystemDisabled are not copied.
        /// Both lists must contain Authentication and Protection items, or First throws.
        /// </summary>
        public void Clone(PrimaryData data)
        {
            User = data.User;
            DispositionVisibility = data.DispositionVisibility;
            Disposition = data.Disposition;
            AuthenticationState = data.AuthenticationState;
            ProtectionState = data.ProtectionState;
            PolicyUpdated = data.PolicyUpdated;
            EnforceAuthEnableTime = data.EnforceAuthEnableTime;
            // Here the caption comes from AuthenticationState, not from the disposition: User
            // gives Logout and every other state gives Login. Unlike SetData, this never yields
            // SwitchUser.
            NavigationItems.First(n => n.Category == NavigationItemCategories.Authentication).Title = NavigationItems.First(n => n.Category == NavigationItemCategories.Authentication).ToolTip = data.AuthenticationState == AuthenticationStates.User ? Resources.Infrastructure_Logout : Resources.Infrastructure_Login;
            // Ensure NavigationItem.IsEnabled matches incoming data.  
            NavigationItems.First(n => n.Category == NavigationItemCategories.Authentication).IsEnabled =
                data.NavigationItems.First(n => n.Category == NavigationItemCategories.Authentication).IsEnabled;
            // The Protection item's enabled flag is copied too; other items' flags are left as
            // they are.
            NavigationItems.First(n => n.Category == NavigationItemCategories.Protection).IsEnabled =
                data.NavigationItems.First(n => n.Category == NavigationItemCategories.Protection).IsEnabled;
        }

        /// <summary>
        /// Maps Anonymous to Login and Explicit to Logout. Every other disposition, Multiple
        /// included, maps to SwitchUser.
        /// </summary>
        private string GetAuthenticationCaption(DispositionStates disposition)
        {
            switch (disposition)
            {
                case DispositionStates.Anonymous:
                    return Resources.Infrastructure_Login;
                case DispositionStates.Explicit:
                    return Resources.Infrastructure_Logout;
                default:
                    return Resources.Infrastructure_SwitchUser;

            }
        }

    }
}

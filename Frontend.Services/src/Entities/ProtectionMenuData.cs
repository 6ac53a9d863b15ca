/*
 * Holds the bindable text, visibility and commands of the protection menu. Each property keeps a
 * private backing field and writes it through SetProperty from the base class. The three commands
 * have plain public setters, so whoever builds the menu assigns their behaviour.
 */
using System.Windows;
using System.Windows.Input;

namespace Frontend.Services.Entities
{
    /// <summary>
    /// The protection menu of an administrator on a multi-user server: protection for all users or for this user.
    /// </summary>
    public class ProtectionMenuData : SecondaryDataBase
    {
        private string _userDescription;

        /// <summary>
        /// Text describing the current user that the menu shows.
        /// </summary>
        public string UserDescription
        {
            get { return _userDescription; }
            set { SetProperty(ref _userDescription, value); }
        }

        private string _systemProtectionButtonLabel;

        /// <summary>
        /// Each of the two protection buttons has a separate label and text, set independently.
        /// </summary>
        public string SystemProtectionButtonLabel
        {
            get { return _systemProtectionButtonLabel; }
            set { SetProperty(ref _systemProtectionButtonLabel, value); }
        }

        private string _systemProtectionButtonText;

        public string SystemProtectionButtonText
        {
            get { return _systemProtectionButtonText; }
            set { SetProperty(ref _systemProtectionButtonText, value); }
        }

        private string _userProtectionButtonLabel;

        public string UserProtectionButtonLabel
        {
            get { return _userProtectionButtonLabel; }
            set { SetProperty(ref _userProtectionButtonLabel, value); }
        }

        private string _userProtectionButtonText;

        public string UserProtectionButtonText
        {
            get { return _userProtectionButtonText; }
            set { SetProperty(ref _userProtectionButtonText, value); }
        }

        private Visibility _visibilityAfterSystemwideDisable;

        /// <summary>
        /// Uses the WPF Visibility type, so its default value is Visible until it is set.
        /// </summary>
        public Visibility VisibilityAfterSystemwideDisable
        {
            get { return _visibilityAfterSystemwideDisable; }
            set { SetProperty(ref _visibilityAfterSystemwideDisable, value); }
        }

        /// <summary>
        /// These three commands are plain auto-properties, so changing them after the menu is bound
        /// does not go through SetProperty.
        /// </summary>
        public ICommand SystemProtection { get; set; }

        public ICommand UserProtection { get; set; }

        public ICommand EnableAllUsers { get; set; }
    }
}

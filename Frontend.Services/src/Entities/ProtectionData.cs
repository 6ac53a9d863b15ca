/*
 * Holds the protection panel state: visibility of the protection and authorisation sections, a
 * SecureString password, a focus flag, error text, and the Protect and Authorise commands. Setting
 * Password stores it, clears Exception and re-queries Authorise. Authorise must therefore be a
 * DelegateCommand assigned before any password is set, or the cast or call throws.
 */
using System.Security;
using System.Windows;
using System.Windows.Input;
using Frontend.Services.Frameworks.Commands;
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    public class ProtectionData : SecondaryDataBase
    {
        /// <summary>
        /// Both sections start collapsed and stay hidden until code sets them.
        /// </summary>
        private Visibility _protectionVisibility = Visibility.Collapsed;
        private Visibility _authorisationVisibility = Visibility.Collapsed;
        private SecureString _password;
        /// <summary>
        /// Nullable and starting at null rather than false.
        /// </summary>
        private bool? _isFocused = null;
        private string _exception = null;

        public Visibility ProtectionVisibility
        {
            get { return _protectionVisibility; }
            set { SetProperty(ref _protectionVisibility, value); }
        }

        public Visibility AuthorisationVisibility
        {
            get { return _authorisationVisibility; }
            set { SetProperty(ref _authorisationVisibility, value); }
        }

        public SecureString Password { get 
            { return _password; } 
            set 
            { 
                SetProperty(ref _password, value);
                Exception = null;
                ((DelegateCommand)Authorise).RaiseCanExecuteChanged();
            } 
        }

        public bool? IsFocused
        {
            get
            { return _isFocused; }
            set 
            { SetProperty(ref _isFocused, value); }
        }

        public string Exception
        {
            get { return _exception; }
            set { SetProperty(ref _exception, value); }
        }

        public ICommand Protect { get; set; }

        public ICommand Authorise { get; set; }
    }
}

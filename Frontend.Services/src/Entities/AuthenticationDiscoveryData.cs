/*
 * Holds the first login step, where an e-mail address is entered before login methods are
 * discovered. Setting EmailAddress clears Exception and re-queries the Discover command. Discover
 * must be a DelegateCommand assigned before the address is set, otherwise the cast or call throws.
 */
using System.Windows.Input;
using Frontend.Services.Frameworks.Commands;
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    public class AuthenticationDiscoveryData : BindableBase, IActiveAuthenticationData
    {
        private string _emailAddress;
        /// <summary>
        /// The users username.
        /// </summary>
        public string EmailAddress
        {
            get { return _emailAddress; }
            set
            {
                SetProperty(ref _emailAddress, value);
                // Cleared after the address is stored, so an old discovery error does not stay
                // next to a new address.
                Exception = null;
                ((DelegateCommand)Discover).RaiseCanExecuteChanged();
            }
        }

        private bool? _isFocused;

        public bool? IsFocused
        {
            get { return _isFocused; }
            set { SetProperty(ref _isFocused, value); }
        }

        private string _exception;
        public string Exception
        {
            get { return _exception; }
            set { SetProperty(ref _exception, value); }
        }
        /// <summary>
        /// Command to start discovery of login methods.
        /// </summary>
        public ICommand Discover { get; set; }
    }
}

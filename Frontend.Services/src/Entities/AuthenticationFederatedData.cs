using System;
using System.Windows.Input;
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    /// <summary>
    /// Single sign-on step: the provider's page opens in a FederationWindow, and the redirect it ends on carries the status and key.
    /// </summary>
    public class AuthenticationFederatedData : BindableBase, IActiveAuthenticationData
    {
        private string _emailAddress;

        public string EmailAddress
        {
            get { return _emailAddress; }
            set { SetProperty(ref _emailAddress, value); }
        }

        private FederationStates _state;

        public FederationStates State
        {
            get { return _state; }
            set { SetProperty(ref _state, value); }
        }

        private string _providerUrl;

        public string ProviderUrl
        {
            get { return _providerUrl; }
            set { SetProperty(ref _providerUrl, value); }
        }

        private string _redirectUrl;

        public string RedirectUrl
        {
            get { return _redirectUrl; }
            set { SetProperty(ref _redirectUrl, value); }
        }

        private string _exception;

        public string Exception
        {
            get { return _exception; }
            set { SetProperty(ref _exception, value); }
        }

        /// <summary>
        /// The open federation window; zero when there is none.
        /// </summary>
        public IntPtr Handle { get; set; }

        public ICommand Back { get; set; }

        public ICommand Federate { get; set; }

        public ICommand Login { get; set; }
    }
}

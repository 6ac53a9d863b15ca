/*
 * Holds the state of the e-mail and password login step: the address, secret, chosen method and
 * offered methods, a focus flag, error text, and a verification-code sub-step with its messages.
 * Setting Password clears Exception and asks the Login command to re-check whether it can run.
 * Setting ActiveMethod sets Password to null, which triggers the same clearing and re-check, and
 * then sets IsFocused to true. Login must therefore be assigned, as a DelegateCommand, before
 * either setter runs, or the cast or call throws. Password, the verification code and the
 * verification-active flag are kept out of serialization.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Security;
using System.Windows.Input;
using Frontend.Services.Frameworks.Commands;
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    [DataContract]
    public class AuthenticationBasicData : BindableBase, IActiveAuthenticationData
    {
        [DataMember]
        private string _emailAddress;
        [NonSerialized, IgnoreDataMember]
        private SecureString _password;
        [DataMember]
        private LoginMethods _activeMethod;
        [DataMember]
        private ObservableCollection<LoginMethods> _methods;
        /// <summary>
        /// Nullable and starting at null rather than false.
        /// </summary>
        [DataMember]
        private bool? _isFocused = null;
        [DataMember]
        private string _exception = null;
        [NonSerialized, IgnoreDataMember]
        private string _verificationCode;
        [NonSerialized, IgnoreDataMember]
        private bool _verificationActive;
        [DataMember]
        private string _verificationTypeMessage;
        [DataMember]
        private string _verificationDurationMessage;

        /// <summary>
        /// The users username.
        /// </summary>
        public string EmailAddress
        {
            get { return _emailAddress; }
            set { SetProperty(ref _emailAddress, value); }
        }
        /// <summary>
        /// The users secret
        /// </summary>
        public SecureString Password
        {
            get { return _password; }
            set
            {
                // The new value is stored before the error is cleared and Login is re-queried, so
                // that re-check reads the updated password.
                SetProperty(ref _password, value);
                // Clearing here stops an earlier failure message from remaining after the password
                // changes.
                Exception = null;
                ((DelegateCommand)Login).RaiseCanExecuteChanged();
            }
        }

        public LoginMethods ActiveMethod
        {
            get { return _activeMethod; }
            set
            {
                SetProperty(ref _activeMethod, value);
                // Goes through the Password property, not the field, so switching method also
                // clears Exception and refreshes Login.
                Password = null;
                // Set after the password reset.
                IsFocused = true;
            }
        }
        public ObservableCollection<LoginMethods> Methods
        {
            get { return _methods; }
            set { SetProperty(ref _methods, value); }
        }

        public bool? IsFocused
        {
            get { return _isFocused; }
            set { SetProperty(ref _isFocused, value); }
        }

        public string Exception
        {
            get { return _exception; }
            set { SetProperty(ref _exception, value); }
        }
        /// <summary>
        /// The users supplied verification code.
        /// </summary>
        public string VerificationCode
        {
            get { return _verificationCode; }
            set { SetProperty(ref _verificationCode, value); }
        }

        public bool IsVerificationActive
        {
            get { return _verificationActive; }
            set { SetProperty(ref _verificationActive, value); }
        }


        public string VerificationTypeMessage
        {
            get { return _verificationTypeMessage; }
            set { SetProperty(ref _verificationTypeMessage, value); }
        }

        public string VerificationDurationMessage
        {
            get { return _verificationDurationMessage; }
            set { SetProperty(ref _verificationDurationMessage, value); }
        }

        /// <summary>
        /// Plain auto-property with no DataMember, so it is neither serialized nor set through
        /// SetProperty.
        /// </summary>
        public string VerificationBinding { get; set; }

        /// <summary>
        /// Command to go back to selecting a login method.
        /// </summary>
        public ICommand Back { get; set; }

        /// <summary>
        /// Command that supports logging in for the active login method. 
        /// </summary>
        public ICommand Login { get; set; }
    }
}

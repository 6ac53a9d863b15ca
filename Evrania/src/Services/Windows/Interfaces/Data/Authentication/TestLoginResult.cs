using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Evrania.Services.Windows.Interfaces.Data.Authentication
{
    /// <summary>
    /// Represents the result of the test login operation.
    /// </summary>
    [DataContract]
    public class TestLoginResult
    {
        /// <summary>
        /// Initializes a new instance of TestLoginResult
        /// </summary>
        /// <param name="authState">The authenication state.</param>
        /// <param name="discoverySuccess">Whether the discovery succeeded.</param>
        /// <param name="error">The optional error.</param>
        public TestLoginResult(AuthState authState, bool discoverySuccess, string error = null)
        {
            // A null state falls back to NeedCredential with an empty method list, so later reads
            // of AuthState never need a null check.
            if (authState == null)
                authState = new AuthState(GlobalAuthStatus.NeedCredential, new List<AuthMethod>());
            AuthState = authState;
            DiscoverySuccess = discoverySuccess;
            LoginSucess = false;
            int errorCode;
            // The numeric prefix is removed from the error text and kept separately as ErrorCode;
            // text without a prefix leaves ErrorCode at 0.
            Error = FilterLoginError(error, out errorCode);
            ErrorCode = errorCode;

            // Two-step verification is flagged when the parsed code is 16, or when the state
            // already asks for a verification code.
            if (error != null && errorCode == TwoStepAuthenticationVerificationCode || authState.GlobalStatus == GlobalAuthStatus.VerificationCodeRequired)
            {
                TwoStepAuthenticationVerificationCodeRequired = true;
            }
        }

        /// <summary>
        /// Initializes a new instance of TestLoginResult.
        /// </summary>
        public TestLoginResult()
        {
            // Unlike the other constructor, this one leaves Methods null.
            AuthState = new AuthState(GlobalAuthStatus.NeedCredential, null);
            DiscoverySuccess = false;
            LoginSucess = false;
            Error = null;
            ErrorCode = 0;
            TwoStepAuthenticationVerificationCodeRequired = false;
        }

        /// <summary>
        /// Gets or sets the authentication state.
        /// </summary>
        [DataMember]
        public AuthState AuthState { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the discovery succeeded.
        /// </summary>
        [DataMember]
        public bool DiscoverySuccess { get; set; }

        private bool _loginSuccess;

        private const int TwoStepAuthenticationVerificationCode = 16;

        [DataMember]
        public int ErrorCode { get; set; }


        /// <summary>
        /// Gets or sets a value indicating whether login succeeded.
        /// </summary>
        [DataMember]
        public bool LoginSucess
        {
            // The getter always recomputes from AuthState.Succeeded and overwrites the backing
            // field, so a value assigned through the setter is never read back.
            get
            {
                _loginSuccess = (AuthState != null && AuthState.Succeeded);
                return _loginSuccess;
            }
            set
            {
                _loginSuccess = value;
            }
        }


        [DataMember]
        public bool TwoStepAuthenticationVerificationCodeRequired {get;set;}


        /// <summary>
        /// Gets or sets the error.
        /// </summary>
        [DataMember]
        public string Error { get; set; }

        /// <summary>
        /// Returns the text after any leading digits and writes those digits to errorCode. For
        /// "16Verification required" that gives code 16 and text "Verification required". A digit
        /// run too long for int leaves the code at 0 but still strips it.
        /// </summary>
        private string FilterLoginError(string error, out int errorCode)
        {
            errorCode = 0;
            if (string.IsNullOrWhiteSpace(error))
            {
                return error;
            }

            var codeLength = new Regex(@"^\d+").Match(error).Length;

            if (codeLength > 0)
            {
                var errorCodeStr = error.Substring(0, codeLength);
                if (!string.IsNullOrWhiteSpace(errorCodeStr))
                {
                    int.TryParse(errorCodeStr, out errorCode);
                }
                return error.Substring(codeLength);
            }
            return error;
        }
    }
}

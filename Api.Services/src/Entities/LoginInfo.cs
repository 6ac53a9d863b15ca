/*
 * Reports a login attempt: either the resulting ApiBinding or an exception, plus verification
 * details that are set after construction.
 */
using System;
using Evrania.Services.Windows.CloudClient.Api.Binding;


namespace Api.Services.Entities
{
    public class LoginInfo
    {
        #region Constructors...
        public LoginInfo(ApiBinding binding) => Binding = binding;
        public LoginInfo(Exception exception) => Exception = exception;
        #endregion


        #region Public Properties...
        public ApiBinding Binding { get; set; }

        public Exception Exception { get; set; }

        public String VerificationBinding { get; set; }

        /// <summary>
        /// Each verification property keeps its default (false, null or the zero enum value) until
        /// it is set after construction.
        /// </summary>
        public Boolean VerificationRequired { get; set; }

        public VerificationMethods VerificationMethod { get; set; }

        public String VerificationRecipient { get; set; }

        public Boolean VerificationCodeValid { get; set; }
        #endregion
    }
}

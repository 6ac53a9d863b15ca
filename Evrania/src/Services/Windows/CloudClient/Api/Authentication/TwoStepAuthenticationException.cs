/*
 * Turns an unauthorized service response into an exception that carries both the resulting auth
 * method status and the binding needed for a second login step. FromUnauthorizedResponse wraps the
 * HTTP status and description in an MsoServiceWebException so that its Subcode can be read. It
 * then maps seven known subcodes to dedicated AuthMethodStatus values; every other subcode becomes
 * InvalidCredential. IsTwoStepAuthenticationErrorCode answers whether a subcode is one of those
 * seven, using EqualsAny as a plain linear scan.
 */
using Evrania.Services.Windows.CloudClient.Api.Binding;
using Evrania.Services.Windows.CloudClient.Api.Exceptions;
using Evrania.Services.Windows.Interfaces.Data.Authentication;
using System;
using System.Net;

namespace Evrania.Services.Windows.CloudClient.Api.Authentication
{
    /// <summary>
    /// Exception thrown when we need to initiate two-step authentication.
    /// </summary>
    public class TwoStepAuthenticationException : MsdAuthException
    {
        /// <summary>
        /// The authentication method that was used for the two-factor authentication attempt.
        /// </summary>
        public AuthMethod Method { get; private set; }

        /// <summary>
        /// Gets the API binding information required for a second-step authentication attempt.
        /// </summary>
        public ApiBinding ApiBinding { get; private set; }

        /// <summary>
        /// The message is the method's AuthStatus followed by the description in parentheses; a
        /// null description gives empty parentheses "()".
        /// </summary>
        public TwoStepAuthenticationException(ApiBinding apiBinding, AuthMethod method, string statusDescription)
            : base(method.AuthStatus + " (" + (statusDescription ?? string.Empty) + ")") 
        {
            // A null method is rejected here, while a null apiBinding is stored as given.
            Method = method ?? throw new ArgumentNullException("method");
            ApiBinding = apiBinding;
        }

        public static bool IsTwoStepAuthenticationErrorCode(int subCode)
        {
            // Holds the same seven subcodes that the switch in FromUnauthorizedResponse maps to
            // dedicated statuses, so keep both lists in step. For example, 23 returns true and 21
            // returns false.
            return EqualsAny(subCode, new int[] { 16, 23, 20, 19, 13, 17, 18 });
        }

        /// <summary>
        /// Used instead of IEnumerable 'Contains' extension method for compatibility.
        /// </summary>
        public static bool EqualsAny(int n, int[] values)
        {
            // Returns on the first match. An empty array gives false, and a null array throws on
            // values.Length.
            for (var i = 0; i < values.Length; i++)
            {
                if (n == values[i])
                {
                    return true;
                }
            }
            return false;
        }

        public static TwoStepAuthenticationException FromUnauthorizedResponse(AuthMethodType authMethodType, AuthenticationRequestResult requestResult, Exception innerException)
        {
            // Takes the binding, HTTP status and description from the request result, so
            // requestResult must not be null.
            return FromUnauthorizedResponse(authMethodType, requestResult.TwoStepAuthenticationBinding, requestResult.HttpStatusCode, requestResult.StatusDescription, innerException);
        }

        public static TwoStepAuthenticationException FromUnauthorizedResponse(AuthMethodType authMethodType, ApiBinding twoStepAuthenticationBinding, HttpStatusCode httpStatus, string statusDescription, Exception innerException)
        {
            // Built only to derive Subcode from the status and description; the switch below reads
            // nothing else from it.
            MsoServiceWebException ex = new MsoServiceWebException(httpStatus, statusDescription, innerException);
            // Every case keeps the caller's method type and binding and changes only the status.
            // For example, subcode 20 yields InvalidVerificationCode and 13 yields
            // VerificationCodeExpired.
            switch (ex.Subcode)
            {
                case 16:
                    return new TwoStepAuthenticationException(twoStepAuthenticationBinding, new AuthMethod(authMethodType, AuthMethodStatus.VerificationCodeRequired), statusDescription);

                case 23:
                    return new TwoStepAuthenticationException(twoStepAuthenticationBinding, new AuthMethod(authMethodType, AuthMethodStatus.VerificationCodeRequiredTotp), statusDescription);

                case 20:
                    return new TwoStepAuthenticationException(twoStepAuthenticationBinding, new AuthMethod(authMethodType, AuthMethodStatus.InvalidVerificationCode), statusDescription);

                case 19:
                    return new TwoStepAuthenticationException(twoStepAuthenticationBinding, new AuthMethod(authMethodType, AuthMethodStatus.VerificationCodeTooManyAttempts), statusDescription);

                case 13:
                    return new TwoStepAuthenticationException(twoStepAuthenticationBinding, new AuthMethod(authMethodType, AuthMethodStatus.VerificationCodeExpired), statusDescription);

                case 17:
                    return new TwoStepAuthenticationException(twoStepAuthenticationBinding, new AuthMethod(authMethodType, AuthMethodStatus.AdministratorChangedLoginMethod), statusDescription);

                case 18:
                    return new TwoStepAuthenticationException(twoStepAuthenticationBinding, new AuthMethod(authMethodType, AuthMethodStatus.TwoStepAuthenticationNotSupported), statusDescription);

                default:
                    // Any subcode outside the seven above still produces a
                    // TwoStepAuthenticationException, but with status InvalidCredential.
                    return new TwoStepAuthenticationException(twoStepAuthenticationBinding, new AuthMethod(authMethodType, AuthMethodStatus.InvalidCredential), statusDescription);
            }
        }
    }

}

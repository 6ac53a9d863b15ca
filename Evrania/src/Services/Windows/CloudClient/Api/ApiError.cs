/*
 * Groups the numeric subcodes an API error can carry under the HTTP status they arrive with. Each
 * struct only serves as a namespace for its Subcode enum. Discovery casts a member to int and
 * compares it with MsoServiceWebException.Subcode.
 */
namespace Evrania.Services.Windows.CloudClient.Api
{
    public static class ApiError
    {
        public struct BadRequest
        {
            public enum Subcode
            {
                MissingCredentials = 1,
                NotAllowedToChangePassword = 2,
                InvalidSearchXml = 4,
                RequestDateSkewed = 12,
                InvalidPasswordField = 117,
                CannotReuseOldPassword = 149,
                PasswordNotComplexEnough = 155
            }
        }

        public struct Forbidden
        {
            public enum Subcode
            {
                /// <summary>
                /// Discovery's 403 handling tests for subcode 6, which no member here has, and maps
                /// every other 403 subcode to Forbidden.
                /// </summary>
                OperationNotPermitted = 2,
                PasswordExpired = 9,
                TooManyBindings = 12
            }
        }

        public struct NotFound
        {
            public enum Subcode
            {
                DomainNotManagedOnGrid = 3
            }
        }

        public struct Unauthorized
        {
            public enum Subcode
            {
                InvalidCredentials = 3,
                InvalidSignature = 4,
                AccessKeyCannotBeRefreshed = 8,
                /// <summary>
                /// Discovery maps a 401 with this subcode to GlobalAuthStatus.NotFromValidIp.
                /// </summary>
                NotFromValidIp = 9,
                AccountLocked = 10,
                AccoundDisabled = 11,
                RemoteWipeRequested = 12,
                TwoStepVerificationCodeSent = 13,
                AdministratorChangedLoginMethod = 17
            }
        }
    }
}

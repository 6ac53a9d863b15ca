/*
 * Lists the overall results of authenticating with one or more methods, each with an explicit
 * value from 0 to 27.
 */
namespace Evrania.Services.Windows.Interfaces.Data.Authentication
{
    /// <summary>
    /// Represents the possible states when attempting to authenticate using one or more methods.
    /// </summary>
    public enum GlobalAuthStatus
    {
        Succeeded = 0,
        Forbidden = 1,
        Offline = 2,
        ConnectFailed = 3,
        UserNotRecognized = 4,
        UserNotConfigured = 5,
        NoAuthenticationMethodsAvailable = 6,
        InvalidCredential = 7,
        NeedCredential = 8,
        Failed = 9,
        NotFromValidIp = 10,
        /// <summary>
        /// These numbers differ from AuthMethodStatus: VerificationCodeRequired is 11 here but 5
        /// there. Convert between the two enums by name or by an explicit mapping, never by a
        /// numeric cast.
        /// </summary>
        VerificationCodeRequired = 11,
        InvalidVerificationCode = 12,
        VerificationCodeExpired = 13,
        VerificationCodeTooManyAttempts = 14,
        AdministratorChangedLoginMethod = 15,
        TwoStepAuthenticationNotSupported = 16,
        SingleSignOnRequired = 17,
        AccountLockedOut = 18,
        AccessKeyCannotBeRefreshed = 19,
        RemoteWipeRequested = 20,
        TooManyBindings = 21,
        PasswordExpired = 22,
        DeviceTimeSkewed = 23,
        NoInternetConnection = 24,
        DomainNotManagedOnGrid = 25,
        NotFound = 26,
        VerificationCodeRequiredTotp = 27
    }
}

namespace Evrania.Services.Windows.Interfaces.Data.Authentication
{
    /// <summary>
    /// Represents the possible states of an authentication method.
    /// </summary>
    public enum AuthMethodStatus
    {
        /// <summary>
        /// Login using this method specifically forbidden.
        /// </summary>
        Forbidden = 0,
        
        /// <summary>
        /// Login using this method was not attempted or not tried yet.
        /// </summary>
        NotTried,

        /// <summary>
        /// Login using this method succeeded.
        /// </summary>
        Succeeded,
        
        /// <summary>
        /// Login using this method failed.
        /// </summary>
        Failed,

        /// <summary>
        /// User name or password is incorrect.
        /// </summary>
        InvalidCredential,

        /// <summary>
        /// A verification code is required.
        /// </summary>
        VerificationCodeRequired,

        /// <summary>
        /// Provided verification code was not valid.
        /// </summary>
        InvalidVerificationCode,

        /// <summary>
        /// Verification code has expired.
        /// </summary>
        VerificationCodeExpired,

        /// <summary>
        /// Too many attempts to provide a verification code where made.
        /// </summary>
        VerificationCodeTooManyAttempts,

        /// <summary>
        /// An administrator has changed the login method and it is no longer possible to login.
        /// </summary>
        AdministratorChangedLoginMethod,

        /// <summary>
        /// 2-steps authentication is not supported by current authentication method.
        /// </summary>
        TwoStepAuthenticationNotSupported,

        /// <summary>
        /// Single sign-on is required.
        /// </summary>
        SingleSignOnRequired,

        /// <summary>
        /// Since no credential, mscredential plugin should later provide one.
        /// </summary>
        NeedCredential,

        /// <summary>
        /// Invalid IP Range.
        /// </summary>
        InvalidIpRange,

        /// <summary>
        /// Account being used is locked out.
        /// </summary>
        AccountLockedOut,

        /// <summary>
        /// Access key cannot be refreshed.
        /// </summary>
        AccessKeyCannotBeRefreshed,

        /// <summary>
        /// A device remote wipe order has been issued for the device.
        /// </summary>
        RemoteWipeRequested,

        /// <summary>
        /// Too many bindings are linked to the MsdHostId. The binding cannot be supplied in future service calls.
        /// </summary>
        TooManyBindings,

        /// <summary>
        /// Password has expired.
        /// </summary>
        PasswordExpired,

        /// <summary>
        /// Device time is not synchronized with authentication server.
        /// </summary>
        DeviceTimeSkewed,

        /// <summary>
        /// No internet connection.
        /// </summary>
        NoInternetConnection,

        /// <summary>
        /// Domain not managed on the grid.
        /// </summary>
        DomainNotManagedOnGrid,

        /// <summary>
        /// Url not found.
        /// </summary>
        NotFound,

        /// <summary>
        /// Two step authentication TOTP required.
        /// </summary>
        VerificationCodeRequiredTotp,

        Unauthorized,

        Denied
    }
}

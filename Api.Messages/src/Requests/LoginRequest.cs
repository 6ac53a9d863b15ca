using Api.Messages.Entities;

namespace Api.Messages.Requests
{
    /// <summary>
    /// User login
    /// </summary>
    public interface LoginRequest
    {
        /// <summary>
        /// LoginMethods.None is -1 rather than the default 0.
        /// </summary>
        string EmailAddress { get; set; }

        string Password { get; set; }

        /// <summary>
        /// Used for third party verification
        /// </summary>
        string Key { get; set; }

        LoginMethods Method { get; set; }

        string VerificationCode { get; set; }

        string VerificationBinding { get; set; }
    }
}

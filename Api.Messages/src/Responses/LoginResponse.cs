/*
 * Login response contract: an email address, an Exception, and verification fields for binding,
 * whether verification is required, its method, recipient and code validity. VerificationMethods
 * lists Email, which is zero, then Sms and ThirdParty.
 */
using System;

namespace Api.Messages.Responses
{
    /// <summary>
    /// Response from cloud
    /// </summary>
    public interface LoginResponse
    {
        string EmailAddress { get; set; }
        Exception Exception { get; set; }

        string VerificationBinding { get; set; }
        bool VerificationRequired { get; set; }
        VerificationMethods VerificationMethod { get; set; }
        string VerificationRecipient { get; set; }
        bool VerificationCodeValid { get; set; }
    }

    public enum VerificationMethods
    {
        Email,
        Sms,
        ThirdParty
    }
}

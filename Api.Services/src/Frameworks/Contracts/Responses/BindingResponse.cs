using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates data returned from a successful HTTP GET response.
    /// </summary>
    [DataContract]
    internal class BindingResponse
    {
        /// <summary>
        /// Gets the access key data provided in the response.
        /// </summary>
        [DataMember(Name = "accessKey")]
        public string AccessKey { get; set; }

        /// <summary>
        /// Gets the secret key data provided in the response.
        /// </summary>
        [DataMember(Name = "secretKey")]
        public string SecretKey { get; set; }

        /// <summary>
        /// Gets the verification code delivery method data provided in the response.
        /// </summary>
        [DataMember(Name = "verificationCodeDeliveryMethod")]
        public string VerificationCodeDeliveryMethod { get; set; }

        /// <summary>
        /// Gets the verification code delivery address data provided in the response.
        /// </summary>
        [DataMember(Name = "verificationCodeDeliveryAddress")]
        public string VerificationCodeDeliveryAddress { get; set; }

        /// <summary>
        /// Gets the duration data provided in the response.
        /// </summary>
        [DataMember(Name = "duration")]
        public string Duration { get; set; }

        /// <summary>
        /// Gets the binding type data provided in the response.
        /// </summary>
        [DataMember(Name = "bindingType")]
        public string BindingType { get; set; }

        /// <summary>
        /// Gets the extend on validate data provided in the response.
        /// </summary>
        [DataMember(Name = "extendOnValidate")]
        public string ExtendOnValidate { get; set; }

        /// <summary>
        /// Gets the registration url data provided in the response.
        /// </summary>
        [DataMember(Name = "registrationUrl")]
        public string RegistrationUrl { get; set; }

        /// <summary>
        /// Gets the otp token data provided in the response.
        /// </summary>
        [DataMember(Name = "otpToken")]
        public string OtpToken { get; set; }
    }
}

using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Evrania.Services.Windows.Interfaces.Data.Authentication;

namespace Evrania.Services.Windows.CloudClient.Api.Binding
{
    /// <summary>
    /// The keys the cloud issues to a signed-in mailbox (the JSON of a binding response), with
    /// which later requests are signed. A first-step binding of a two-step sign-in only says
    /// where the verification code went.
    /// </summary>
    [DataContract]
    public class ApiBinding
    {
        [DataMember(Name = "email")]
        public string Email { get; set; }

        /// <summary>The cloud address that issued the binding, where it is ended again.</summary>
        [DataMember(Name = "serviceUrl")]
        public string ServiceUrl { get; set; }

        [DataMember(Name = "accessKey")]
        public string AccessKey { get; set; }

        /// <summary>Base64 text of the signing key.</summary>
        [DataMember(Name = "secretKey")]
        public string SecretKey { get; set; }

        [DataMember(Name = "bindingType")]
        public BindingType BindingType { get; set; }

        [DataMember(Name = "verificationCodeDeliveryMethod")]
        public VerificationCodeDeliveryMethod AuthenticationCodeDeliveryMethod { get; set; } = VerificationCodeDeliveryMethod.Unknown;

        [DataMember(Name = "verificationCodeDeliveryAddress")]
        public string AuthenticationCodeDeliveryAddress { get; set; }

        /// <summary>A binding can sign requests once it holds both keys and is not a first step.</summary>
        public bool IsActive => !string.IsNullOrEmpty(AccessKey) && !string.IsNullOrEmpty(SecretKey) && BindingType != BindingType.FirstStep;

        public string Serialize()
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(ApiBinding)).WriteObject(stream, this);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static ApiBinding Deserialize(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                return (ApiBinding)new DataContractJsonSerializer(typeof(ApiBinding)).ReadObject(stream);
        }
    }
}

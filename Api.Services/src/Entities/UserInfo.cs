using System.Runtime.Serialization;
using Evrania.Services.Windows.CloudClient.Api.Binding;

namespace Api.Services.Entities
{
    /// <summary>
    /// Container representing information on the user credentials, authentication and optional binding information.
    /// </summary>
    [DataContract]
    public class UserInfo
    {
        /// <summary>
        /// User credentials.
        /// </summary>
        [DataMember]
        public CredentialsInfo Credentials { get; set; }

        /// <summary>
        /// User binding.
        /// </summary>
        [DataMember]
        public ApiBinding Binding { get; set; }

        /// <summary>
        /// Outputs user details as a formatted string.
        /// </summary>
        /// <returns>Formatted user details string</returns>
        public override string ToString()
        {
            // Null-conditional access lets this run on a partly populated instance; missing
            // credentials or binding print as empty values instead of throwing.
            return $"ID: '{Credentials?.EmailAddress}', Authentication: {Credentials?.Method}, Binding: {Binding?.IsActive}";
        }
    }
}

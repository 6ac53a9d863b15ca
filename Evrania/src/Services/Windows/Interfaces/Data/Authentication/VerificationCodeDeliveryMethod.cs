/*
 * Data-contract enum of verification code deliveries; Unknown lacks EnumMember, so
 * DataContractSerializer cannot serialize it.
 */
using System.Diagnostics.Contracts;
using System.Runtime.Serialization;

namespace Evrania.Services.Windows.Interfaces.Data.Authentication
{
    [DataContract]
    public enum VerificationCodeDeliveryMethod
    {
        Unknown = -1,

        [EnumMember]
        Email = 0,

        [EnumMember]
        Sms = 1,

        [EnumMember]
        Prompt = 2,

        [EnumMember]
        Auto = 3
    }
}

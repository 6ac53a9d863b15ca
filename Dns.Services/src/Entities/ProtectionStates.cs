/*
 * Protection status, including initializing and disabled by the system, user, or both.
 */
using System.Runtime.Serialization;

namespace Dns.Services.Entities
{
    [DataContract]
    public enum ProtectionStates
    {
        Protected,
        Unprotected,
        Disabled,
        Initializing,
        UserDisabled,
        SystemAndUserDisabled,
    }
}

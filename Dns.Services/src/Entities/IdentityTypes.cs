/*
 * Whether an identity was given explicitly or derived implicitly, as data contract.
 */
using System.Runtime.Serialization;

namespace Dns.Services.Entities
{
    [DataContract]
    public enum IdentityTypes
    {
        Explicit,
        Implicit,
    }
}

/*
 * Confirmation state of an identity: unconfirmed, valid or invalid, as data contract.
 */
using System.Runtime.Serialization;

namespace Dns.Services.Entities
{
    [DataContract]
    public enum IdentityStates
    {
        Unconfirmed,
        Valid,
        Invalid,
    }
}

/*
 * How a user's identity was resolved: anonymous, explicit, implicit, local, multiple or none.
 */
using System.Runtime.Serialization;

namespace Dns.Services.Entities
{
    [DataContract]
    public enum DispositionStates
    {
        Anonymous,
        Explicit,
        ImplicitResolved,
        ImplicitNotFound,
        Local,
        Multiple,
        None,
    }
}

/*
 * Event contract carrying a PrincipalInfo, plus the enums it uses for disposition kind, identity
 * kind, identity state and protection state; in each enum the first member is zero and so the
 * default.
 */
namespace Api.Messages.Events
{
    public interface PrincipalUpdated
    {
        PrincipalInfo Principal { get; set; }
    }

    public enum DispositionTypes
    {
        Anonymous,
        Explicit,
        ImplicitResolved,
        ImplicitNotFound,
        Local,
        Multiple,
        None
    }

    public enum IdentityTypes
    {
        Explicit,
        Implicit,
        System
    }

    public enum IdentityStates
    {
        Unconfirmed,
        Valid,
        Invalid
    }

    public enum ProtectionStates
    {
        Protected,
        Unprotected,
        Disabled
    }
}

/*
 * Enumerates six protection states; Protected comes first, so it is the enum's default value.
 */
namespace State.Messages.Entities
{
    public enum ProtectionState
    {
        Protected,
        Unprotected,
        Disabled,
        Initializing,
        UserDisabled,
        SystemAndUserDisabled
    }
}

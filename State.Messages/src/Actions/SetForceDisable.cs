/*
 * Message contract with one settable flag, Force, for implementers to fill.
 */
namespace State.Messages.Actions
{
    public interface SetForceDisable
    {
        bool Force { get; set; }
    }
}

/*
 * Message contract with one settable flag, AbleToService, for implementers to fill.
 */
namespace State.Messages.Actions
{
    public interface SetAbleToService
    {
        bool AbleToService { get; set; }
    }
}

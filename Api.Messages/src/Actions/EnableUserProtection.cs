/*
 * Message contract carrying only a session number for enabling user protection.
 */
namespace Api.Messages.Actions
{
    public interface EnableUserProtection
    {
        int SessionId { get; set; }
    }
}

/*
 * A marker message contract with no members; the type alone identifies the message.
 */
namespace Api.Messages.Actions
{
    public interface EnableAllUserProtection
    {
    }
}

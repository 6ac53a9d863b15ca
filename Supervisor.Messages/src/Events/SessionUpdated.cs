/*
 * An event that names a session by its integer identifier and gives its SessionStates value.
 */
namespace Supervisor.Messages.Events
{
    public interface SessionUpdated
    {
        int Identifier { get; set; }
        SessionStates State { get; set; }
    }
}

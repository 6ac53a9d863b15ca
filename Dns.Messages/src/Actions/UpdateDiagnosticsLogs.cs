/*
 * Empty action message; it carries no fields, only its type.
 */
namespace Dns.Messages.Actions
{
    public interface UpdateDiagnosticsLogs
    {
    }
}

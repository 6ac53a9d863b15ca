/*
 * Empty message asking for the logs packed into a zip.
 */
namespace Diagnostics.Messages.Requests
{
    public interface ExportLogRequest
    {
    }
}

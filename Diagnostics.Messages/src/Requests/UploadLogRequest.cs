/*
 * Empty message asking for packed logs to go through the Api.
 */
namespace Diagnostics.Messages.Requests
{
    public interface UploadLogRequest
    {
    }
}

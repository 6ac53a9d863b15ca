/*
 * Empty message asking for every endpoint's saved profiles and traces.
 */
namespace Diagnostics.Messages.Requests
{
    public interface DiagnosticsRequest
    {
    }
}

/*
 * Internal callback signature signalling worker success, with no arguments.
 */
namespace Infrastructure.Services.Transports.Pipes.Threading
{
    internal delegate void WorkerSucceededEventHandler();
}

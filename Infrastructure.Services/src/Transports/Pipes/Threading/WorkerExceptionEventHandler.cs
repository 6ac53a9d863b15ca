/*
 * Internal callback signature that passes on an exception raised by a worker.
 */
using System;

namespace Infrastructure.Services.Transports.Pipes.Threading
{
    internal delegate void WorkerExceptionEventHandler(Exception exception);
}

/*
 * Callback signature for a pipe error, carrying only the exception and no connection.
 */
using System;

namespace Infrastructure.Services.Transports.Pipes
{
    public delegate void PipeExceptionEventHandler(Exception exception);
}

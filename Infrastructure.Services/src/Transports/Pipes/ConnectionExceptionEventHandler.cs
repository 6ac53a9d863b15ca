/*
 * Callback signature for a connection error, receiving the pipe connection and the exception.
 */
using System;

namespace Infrastructure.Services.Transports.Pipes
{
    public delegate void ConnectionExceptionEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection, Exception exception) where TRead : class where TWrite : class;
}

/*
 * Callback signature for connection events, receiving the pipe connection concerned.
 */
namespace Infrastructure.Services.Transports.Pipes
{
    public delegate void ConnectionEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection) where TRead : class where TWrite : class;
}

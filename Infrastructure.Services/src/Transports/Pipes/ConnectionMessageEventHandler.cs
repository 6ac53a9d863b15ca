/*
 * Callback signature for a message read from a pipe connection, typed as TRead.
 */
namespace Infrastructure.Services.Transports.Pipes
{
    public delegate void ConnectionMessageEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection, TRead message) where TRead : class where TWrite : class;
}

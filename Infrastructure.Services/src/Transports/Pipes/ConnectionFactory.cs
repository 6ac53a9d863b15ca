using Infrastructure.Services.Transports.Pipes.IO;
using System.IO.Pipes;

namespace Infrastructure.Services.Transports.Pipes
{
    /// <summary>
    ///     Exposes some methods that can be used to convert client and server streams into
    ///     <see cref="NamedPipeConnection{TRead, TWrite}" />
    /// </summary>
    internal static class ConnectionFactory
    {
        /// <summary>
        /// Shared by every connection in the process, so ids are unique only within it.
        /// </summary>
        private static int _lastId;

        /// <summary>
        ///     Create a connection either for a client or for a server
        /// </summary>
        /// <typeparam name="TRead">The type of object read during IO transactions</typeparam>
        /// <typeparam name="TWrite">The type of object written during IO transactions</typeparam>
        /// <param name="pipeStream">The stream we will be using for IO transactions</param>
        /// <param name="endpoint">The name of the endpoint were creating for storage purposes</param>
        /// <returns>An instance of <see cref="NamedPipeConnection{TRead,TWrite}" /></returns>
        public static NamedPipeConnection<TRead, TWrite> CreateConnection<TRead, TWrite>(PipeStream pipeStream,
            string endpoint) where TRead : class
            where TWrite : class
        {
            // The id is incremented before use, so ids start at 1; endpoint "Svc" gives the name
            // "Svc (Client 1)".
            return new NamedPipeConnection<TRead, TWrite>(++_lastId, $"{endpoint} (Client {_lastId})", pipeStream);
        }
    }
}

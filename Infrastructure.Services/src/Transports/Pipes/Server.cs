/*
 * Start runs a listen loop on a worker thread. Each pass creates one server pipe, waits for a
 * client and checks that the client is the process with the given identifier. A rejected client's
 * pipe is disposed and the loop listens again. The loop blocks on an accepted client until it
 * disconnects, so only one client is served at a time. PushMessage, Stop and the listen loop share
 * the connection list under its lock.
 */
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Infrastructure.Services.Transports.Pipes.Threading;

namespace Infrastructure.Services.Transports.Pipes
{
    /// <summary>
    /// Hosts one named pipe: waits for a client, accepts it only when it runs as the expected
    /// process, and listens again once that client has gone.
    /// </summary>
    public class Server<TRead, TWrite>
        where TRead : class
        where TWrite : class
    {
        private readonly int _pipeProcessIdentifier;
        private readonly PipeSecurity _pipeSecurity;
        /// <summary>
        /// Locking this list also guards _listeningPipe, so a pipe is never assigned and disposed
        /// at the same moment.
        /// </summary>
        private readonly List<NamedPipeConnection<TRead, TWrite>> _connections = new List<NamedPipeConnection<TRead, TWrite>>();
        private NamedPipeServerStream _listeningPipe;
        private volatile bool _shouldKeepRunning;

        public Server(string pipeName, int pipeProcessIdentifier, PipeSecurity pipeSecurity)
        {
            Name = pipeName;
            _pipeProcessIdentifier = pipeProcessIdentifier;
            _pipeSecurity = pipeSecurity;
        }

        public string Name { get; }

        public IEnumerable<NamedPipeConnection<TRead, TWrite>> Connections
        {
            // Returns a copy, so PushMessage and Stop can loop over it while a disconnect removes
            // entries.
            get { lock (_connections) { return _connections.ToList(); } }
        }

        public event ConnectionEventHandler<TRead, TWrite> ClientDisconnected;

        public event ConnectionMessageEventHandler<TRead, TWrite> ClientMessage;

        public void Start()
        {
            _shouldKeepRunning = true;
            new Worker().DoWork(Listen);
        }

        public void PushMessage(TWrite message)
        {
            foreach (var connection in Connections)
            {
                connection.PushMessage(message);
            }
        }

        public void Stop()
        {
            // Cleared first so that the listen loop ends at its next check instead of listening
            // again.
            _shouldKeepRunning = false;
            foreach (var connection in Connections)
            {
                connection.Close();
            }
            // Disposes the pipe that is waiting for a client, under the same lock used when it was
            // created.
            lock (_connections) { _listeningPipe?.Dispose(); }
        }

        private void Listen()
        {
            while (_shouldKeepRunning)
            {
                NamedPipeServerStream pipe;
                lock (_connections) { _listeningPipe = pipe = PipeServerFactory.CreatePipe(Name, _pipeSecurity); }
                pipe.WaitForConnection();

                // Stop may have run during the wait, so the flag is checked again before accepting
                // the client.
                if (!_shouldKeepRunning || !NamedPipeUtility.IsClientConnectionValid(pipe.SafePipeHandle, _pipeProcessIdentifier))
                {
                    pipe.Dispose();
                    continue;
                }

                // The pipe has one instance, so the next client is awaited once this one has gone.
                var gone = new ManualResetEventSlim();
                var connection = ConnectionFactory.CreateConnection<TRead, TWrite>(pipe, Name);
                connection.ReceiveMessage += (c, message) => ClientMessage?.Invoke(c, message);
                connection.Disconnected += c =>
                {
                    lock (_connections) { _connections.Remove(c); }
                    ClientDisconnected?.Invoke(c);
                    gone.Set();
                };
                lock (_connections) { _connections.Add(connection); }
                connection.Open();
                // Waits until the Disconnected handler has removed the connection and raised
                // ClientDisconnected. Only then is the pipe disposed and the next pass begun.
                gone.Wait();
                pipe.Dispose();
            }
        }
    }
}

/*
 * Start runs a background worker that creates and connects a client pipe through
 * PipeClientFactory. It then checks that the server end runs as the expected process name. If the
 * check fails, or Stop was called meanwhile, the pipe is disposed and the attempt ends. Otherwise
 * the pipe becomes the current connection. Its messages and disconnect are re-raised through this
 * client's events, and PushMessage writes to it.
 */
using System.IO.Pipes;
using Infrastructure.Services.Transports.Pipes.Threading;

namespace Infrastructure.Services.Transports.Pipes
{
    /// <summary>
    /// Connects to a named pipe once its server exists, and keeps the connection only when the
    /// server runs as the expected process.
    /// </summary>
    public class NamedPipeClient<TRead, TWrite>
        where TRead : class
        where TWrite : class
    {
        private readonly string _pipeName;
        private readonly string _pipeProcessName;
        private readonly string _serverName;
        private NamedPipeConnection<TRead, TWrite> _connection;
        /// <summary>
        /// Volatile because Stop sets it on the caller's thread while Connect reads it on the
        /// worker thread.
        /// </summary>
        private volatile bool _closedExplicitly;

        public NamedPipeClient(string pipeName, string pipeProcessName, string serverName)
        {
            _pipeName = pipeName;
            _pipeProcessName = pipeProcessName;
            _serverName = serverName;
        }

        public event ConnectionMessageEventHandler<TRead, TWrite> ServerMessage;

        public event ConnectionEventHandler<TRead, TWrite> Disconnected;

        public void Start()
        {
            _closedExplicitly = false;
            new Worker().DoWork(Connect);
        }

        public void PushMessage(TWrite message)
        {
            // With no accepted connection yet, or after a rejected server, the message is dropped
            // without error.
            _connection?.PushMessage(message);
        }

        public void Stop()
        {
            _closedExplicitly = true;
            _connection?.Close();
        }

        private void Connect()
        {
            PipeStream pipe = PipeClientFactory.CreateAndConnectPipe(_pipeName, _serverName);

            // This is checked after connecting, so a Stop that came during the connect still ends
            // the attempt here.
            if (_closedExplicitly || !NamedPipeUtility.IsServerConnectionValid(pipe.SafePipeHandle, _pipeProcessName))
            {
                pipe.Dispose();
                return;
            }

            var connection = ConnectionFactory.CreateConnection<TRead, TWrite>(pipe, _pipeName);
            connection.ReceiveMessage += (c, message) => ServerMessage?.Invoke(c, message);
            connection.Disconnected += c => Disconnected?.Invoke(c);
            // Both handlers are attached before Open starts the read loop, so no early message or
            // disconnect is missed.
            _connection = connection;
            connection.Open();
        }
    }
}

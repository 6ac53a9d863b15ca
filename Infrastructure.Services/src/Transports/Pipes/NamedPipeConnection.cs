/*
 * Open starts a worker that reads objects until the connection is closed or stops being connected.
 * It raises ReceiveMessage for each non-null object. The worker's Succeeded event becomes
 * Disconnected, and its Error event becomes Error followed by Disconnected. Writes and Close take
 * the same lock, so once Close has run no later push reaches the stream.
 */
using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Infrastructure.Services.Transports.Pipes.IO;
using Infrastructure.Services.Transports.Pipes.Threading;

namespace Infrastructure.Services.Transports.Pipes
{
    /// <summary>
    /// One connected pipe: reads messages on a worker thread until the peer goes, and writes the
    /// messages pushed to it.
    /// </summary>
    public class NamedPipeConnection<TRead, TWrite>
        where TRead : class
        where TWrite : class
    {
        private readonly PipeStreamWrapper<TRead, TWrite> _streamWrapper;
        private readonly object _writeLock = new object();
        /// <summary>
        /// Set under the write lock; the read loop checks it on every pass without taking the lock.
        /// </summary>
        private bool _closed;

        internal NamedPipeConnection(int id, string name, PipeStream stream)
        {
            Id = id;
            Name = name;
            Stream = stream;
            _streamWrapper = new PipeStreamWrapper<TRead, TWrite>(stream);
        }

        public int Id { get; }

        public string Name { get; }

        internal PipeStream Stream { get; }

        /// <summary>The pipe's handle, by which the process at the other end is known.</summary>
        public SafeHandle Handle => Stream.SafePipeHandle;

        public event ConnectionEventHandler<TRead, TWrite> Disconnected;

        public event ConnectionMessageEventHandler<TRead, TWrite> ReceiveMessage;

        public event ConnectionExceptionEventHandler<TRead, TWrite> Error;

        internal void Open()
        {
            var worker = new Worker();
            worker.Succeeded += () => Disconnected?.Invoke(this);
            worker.Error += exception =>
            {
                Error?.Invoke(this, exception);
                Disconnected?.Invoke(this);
            };
            worker.DoWork(ReadLoop);
        }

        public void PushMessage(TWrite message)
        {
            lock (_writeLock)
            {
                // A push after Close is dropped instead of being written to the closed stream.
                if (!_closed)
                    _streamWrapper.WriteObject(message);
            }
        }

        public void Close()
        {
            lock (_writeLock)
            {
                _closed = true;
                // Taking the lock here means a write already in progress finishes before the
                // stream is closed.
                _streamWrapper.Close();
            }
        }

        private void ReadLoop()
        {
            while (!_closed && _streamWrapper.IsConnected)
            {
                // A null result raises nothing; the loop then checks the closed flag and the
                // connection again.
                var message = _streamWrapper.ReadObject();
                if (message != null)
                    ReceiveMessage?.Invoke(this, message);
            }
        }
    }
}

using Infrastructure.Services.Frameworks;
using Infrastructure.Services.Transports.Pipes.IO;
using System;
using System.IO.Pipes;
using System.Threading;

namespace Infrastructure.Services.Transports.Pipes
{
    /// <summary>
    /// Exposes methods for building and working with named pipes
    /// </summary>
    internal static class PipeClientFactory
    {
        /// <summary>
        /// Create a named pipe and connect to the server
        /// </summary>
        /// <typeparam name="TRead">The type of object being read in the transaction(s)</typeparam>
        /// <typeparam name="TWrite">The type of object being written in the transaction(s)</typeparam>
        /// <param name="pipeName">The name of the pipe to open or create</param>
        /// <param name="serverName">The network endpoint to connect to</param>
        /// <returns>A <see cref="PipeStreamWrapper"/> that has been connected to the server that was found</returns>
        public static PipeStreamWrapper<TRead, TWrite> Connect<TRead, TWrite>(string pipeName, string serverName)
            where TRead : class
            where TWrite : class
        {
            return new PipeStreamWrapper<TRead, TWrite>(CreateAndConnectPipe(pipeName, serverName));
        }

        /// <summary>
        /// Create a <see cref="NamedPipeClientStream"/> and connect to the server
        /// </summary>
        /// <param name="pipeName">The name of the pipe to open or create</param>
        /// <param name="serverName">The network endpoint to connect to</param>
        /// <returns>A <see cref="NamedPipeClientStream"/> that has been connected to the server that was found</returns>
        public static NamedPipeClientStream CreateAndConnectPipe(string pipeName, string serverName)
        {
            // Polls once a second with no limit, so this blocks for as long as the server never
            // creates the pipe.
            while (true)
            {
                // Existence is checked in the local pipe namespace only, whatever serverName is.
                if (DoesNamedPipeExist(pipeName))
                {
                    break;
                }

                // Server does not yet exist, wait until it exists (run the loop again)
                Thread.Sleep(1000);
            }

            var pipe = CreatePipe(pipeName, serverName);

            // Connect without a timeout waits until the server accepts; with one server instance
            // per name, another client can take it between the check and this call.
            pipe.Connect();

            return pipe;
        }

        /// <summary>
        /// Create a <see cref="NamedPipeClientStream"/> to the specified endpoint
        /// </summary>
        /// <param name="pipeName">The name of the pipe to open or create</param>
        /// <param name="serverName">The network endpoint to connect to</param>
        /// <returns>A newly created <see cref="NamedPipeClientStream"/> to the specified endpoint</returns>
        private static NamedPipeClientStream CreatePipe(string pipeName, string serverName)
        {
            // InOut because one pipe carries both the reads and the writes of the wrapper.
            return new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.WriteThrough | PipeOptions.Asynchronous);
        }

        /// <summary>
        /// Determine whether we can attempt to open a handle to a named pipe
        /// </summary>
        /// <param name="pipeName">The name of the pipe that will be checked</param>
        /// <returns>True if we can determine that a name pipe exists, false if it does not exist</returns>
        private static bool DoesNamedPipeExist(string pipeName)
        {
            // Any exception counts as the pipe not existing, so the caller keeps polling.
            try
            {
                // Using the API allows us to perform a timed wait for the pipe without needing to create one
                return Win32Methods.WaitNamedPipe($@"\\.\pipe\{pipeName}", 0);
            }
            catch (Exception)
            {
                // Assume we were unable to wait for the pipe because it does not exist currently
                return false;
            }
        }
    }
}

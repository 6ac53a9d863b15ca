using System;
using System.IO.Pipes;

namespace Infrastructure.Services.Transports.Pipes
{
    /// <summary>
    ///     Exposes methods for building and working with named pipes
    /// </summary>
    internal static class PipeServerFactory
    {
        /// <summary>
        ///     Create a <see cref="NamedPipeServerStream" /> that exists and wait for a connection
        /// </summary>
        /// <param name="pipeName">The name of the pipe to open or create</param>
        /// <param name="pipeSecurity">
        ///     The <see cref="PipeSecurity" /> that should be applied when creating new
        ///     <see cref="NamedPipeServerStream" />
        /// </param>
        /// <returns>A <see cref="NamedPipeServerStream" /> instance that has a client currently connected to it</returns>
        public static NamedPipeServerStream CreateAndConnectPipe(string pipeName, PipeSecurity pipeSecurity)
        {
            var pipe = CreatePipe(pipeName, pipeSecurity);

            // Blocks until a client connects, with no timeout or cancellation.
            pipe.WaitForConnection();

            return pipe;
        }

        /// <summary>
        ///     Create an instance of <see cref="NamedPipeServerStream" /> always create a new one.
        /// </summary>
        /// <param name="pipeName">The name of the pipe to open or create</param>
        /// <param name="pipeSecurity">
        ///     The <see cref="PipeSecurity" /> that should be applied when creating new
        ///     <see cref="NamedPipeServerStream" />
        /// </param>
        /// <returns>A <see cref="NamedPipeServerStream" /> instance</returns>
        public static NamedPipeServerStream CreatePipe(string pipeName, PipeSecurity pipeSecurity)
        {
            // One server instance per pipe name, so a second CreatePipe with the same name throws
            // while this one is open. Buffer sizes of 0 leave them to the system.
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.WriteThrough | PipeOptions.Asynchronous, 0, 0,
                // Mono has no pipe ACLs: its pipes are created without them.
                Type.GetType("Mono.Runtime") == null ? pipeSecurity : null);
        }
    }
}

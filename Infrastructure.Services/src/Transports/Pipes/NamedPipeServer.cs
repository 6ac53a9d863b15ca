using System.IO.Pipes;

namespace Infrastructure.Services.Transports.Pipes
{
    /// <summary>
    /// Server implementation for a named pipe transport that supports <see cref="IHandleCommand"/> and <see cref="ISendCommand"/>
    /// </summary>
    /// <typeparam name="TReadWrite">The type definition of objects to read and write</typeparam>
    public class NamedPipeServer<TReadWrite> : Server<TReadWrite, TReadWrite>
        where TReadWrite : class
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="pipeName">The name of the pipe to create or connect to</param>
        /// <param name="pipeProcessIdentifier">The identifier of the process that is expected to connect to this server as a client</param>
        public NamedPipeServer(string pipeName, int pipeProcessIdentifier)
            : base(pipeName, pipeProcessIdentifier, null)
        {
        }

        /// <summary>
        /// Advanced constructor that allows security to be defined
        /// </summary>
        /// <param name="pipeName">The name of the pipe to create or connect to</param>
        /// <param name="pipeProcessIdentifier">The identifier of the process that is expected to connect to this server as a client</param>
        /// <param name="pipeSecurity">The security information that should be applied to this named pipe</param>
        public NamedPipeServer(string pipeName, int pipeProcessIdentifier, PipeSecurity pipeSecurity)
            : base(pipeName, pipeProcessIdentifier, pipeSecurity)
        {
        }
    }
}

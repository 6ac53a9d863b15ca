namespace Infrastructure.Services.Transports.Pipes
{
    /// <summary>
    ///     Client implementation for a named pipe transport that supports <see cref="IHandleCommand" /> and
    ///     <see cref="ISendCommand" />
    /// </summary>
    /// <typeparam name="TReadWrite">The type definition of objects to read and write</typeparam>
    public class NamedPipeClient<TReadWrite> : NamedPipeClient<TReadWrite, TReadWrite>
        where TReadWrite : class
    {
        /// <summary>
        ///     Default constructor
        /// </summary>
        /// <param name="pipeName">The name of the pipe to create or connect to</param>
        /// <param name="pipeProcessName">The name of the process we are expecting the server to be running under</param>
        /// <param name="serverName">The network endpoint we are connected to</param>
        public NamedPipeClient(string pipeName, string pipeProcessName, string serverName = ".") :
            base(pipeName, pipeProcessName, serverName)
        {
        }
    }
}

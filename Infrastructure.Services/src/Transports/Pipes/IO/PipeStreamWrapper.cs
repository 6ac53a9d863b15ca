using System.IO.Pipes;

namespace Infrastructure.Services.Transports.Pipes.IO
{
    /// <summary>
    /// A convenience wrapper for <see cref="PipeStreamWrapper{TRead,TWrite}"/> that reads and writes the same object type
    /// </summary>
    /// <typeparam name="TReadWrite">The type of object to read and write on this stream</typeparam>
    public class PipeStreamWrapper<TReadWrite> : PipeStreamWrapper<TReadWrite, TReadWrite>
        where TReadWrite : class
    {
        /// <summary>
        /// Default constructor that allows the <see cref="PipeStream"/> to be defined
        /// </summary>
        /// <param name="stream">The <see cref="PipeStream"/> that we should use for IO transactions</param>
        public PipeStreamWrapper(PipeStream stream) : base(stream)
        {
        }
    }
}

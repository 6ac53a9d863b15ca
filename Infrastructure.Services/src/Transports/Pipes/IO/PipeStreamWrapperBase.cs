/*
 * Pairs a typed reader and a typed writer over one shared pipe stream. The object reads TRead
 * values and writes TWrite values. Closing it closes the stream that both use.
 */
using System.IO.Pipes;

namespace Infrastructure.Services.Transports.Pipes.IO
{
    /// <summary>Reads TRead and writes TWrite objects on one pipe stream.</summary>
    public class PipeStreamWrapper<TRead, TWrite>
        where TRead : class
        where TWrite : class
    {
        private readonly PipeStreamReader<TRead> _reader;
        private readonly PipeStreamWriter<TWrite> _writer;

        public PipeStreamWrapper(PipeStream stream)
        {
            BaseStream = stream;
            _reader = new PipeStreamReader<TRead>(stream);
            _writer = new PipeStreamWriter<TWrite>(stream);
        }

        public PipeStream BaseStream { get; }

        /// <summary>
        /// Reports connected only while both the underlying stream and the reader say so.
        /// </summary>
        public bool IsConnected => BaseStream.IsConnected && _reader.IsConnected;

        public TRead ReadObject() => _reader.ReadObject();

        public void WriteObject(TWrite obj) => _writer.WriteObject(obj);

        public void Close() => BaseStream.Close();
    }
}

using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;

namespace Infrastructure.Services.Transports.Pipes.IO
{
    /// <summary>
    /// Represents a writer that currently wraps a pipe stream and allows us to perform IO transactions over named pipes asynchronously
    /// </summary>
    /// <typeparam name="T">The type of object that we are wanting to write</typeparam>
    public class PipeStreamWriter<T>
        where T : class
    {
        /// <summary>
        /// No binder here: the reading side's binder decides which types are accepted.
        /// </summary>
        private readonly BinaryFormatter _binaryFormatter = new BinaryFormatter();

        /// <summary>
        /// Default constructor for a <see cref="PipeStreamWriter{T}"/>
        /// </summary>
        /// <param name="stream">The <see cref="PipeStream"/> that we are using for IO transactions</param>
        public PipeStreamWriter(PipeStream stream)
        {
            BaseStream = stream;
        }

        /// <summary>
        /// Represents the <see cref="PipeStream"/> that is connected to the endpoint we are communicating to/from
        /// </summary>
        public PipeStream BaseStream { get; }

        /// <summary>
        /// Performs the writing step of the IO transaction
        /// </summary>
        /// <param name="obj">The object to be encoded and written to the pipe stream</param>
        public void WriteObject(T obj)
        {
            // Serialize returns null when the object cannot be serialized; data.Length then throws
            // before anything is written to the pipe.
            var data = Serialize(obj);

            // Length first, then payload, then flush: the reader expects exactly this order to
            // know how many bytes to collect.
            WriteLength(data.Length);
            WriteObject(data);
            Flush();
        }

        /// <summary>
        /// Defines a point to wait for the pipe to be completely drained as part of an IO transaction so we know we are not losing data that was written to it
        /// </summary>
        public void WaitForPipeDrain()
        {
            // Blocks until the other end has read every byte written so far.
            BaseStream.WaitForPipeDrain();
        }

        /// <summary>
        /// Performs object encoding so the object can be read and decoded on the read side of the IO transaction
        /// </summary>
        /// <param name="obj">The object to be encoded to bytes</param>
        /// <returns>A byte array of the encoded object</returns>
        private byte[] Serialize(T obj)
        {
            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    _binaryFormatter.Serialize(memoryStream, obj);

                    // ToArray copies only the bytes written, not the stream's spare capacity, so
                    // the length prefix matches the payload.
                    return memoryStream.ToArray();
                }
            }
            catch
            {
                // Could not serialize the command to a format acceptable by the receiver
                return null;
            }
        }

        /// <summary>
        /// Writes the length of the object as part of the IO transaction so that the pipe can be read correctly on the reading side
        /// </summary>
        /// <param name="len">The number of bytes that are expected to be written to the pipe</param>
        private void WriteLength(int len)
        {
            // HostToNetworkOrder makes the prefix big-endian on any host: a length of 256 is
            // written as 00 00 01 00.
            var bytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(len));

            BaseStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Writes the object (the encoded byte array of the source object) as part of the IO transaction
        /// </summary>
        /// <param name="data">The byte array representing the encoded object</param>
        private void WriteObject(byte[] data)
        {
            BaseStream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Tells the <see cref="PipeStream"/> that it should notify all connected endpoints that a payload is available for reading
        /// </summary>
        private void Flush()
        {
            BaseStream.Flush();
        }
    }
}

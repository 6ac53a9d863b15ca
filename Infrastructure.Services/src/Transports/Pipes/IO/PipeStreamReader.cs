using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Infrastructure.Messages.Commands;

namespace Infrastructure.Services.Transports.Pipes.IO
{
    /// <summary>
    /// Represents a reader that currently wraps a pipe stream and allows us to perform IO transactions over named pipes asynchronously
    /// </summary>
    /// <typeparam name="T">The type of object that we are wanting to read</typeparam>
    public class PipeStreamReader<T>
        where T : class
    {
        /// <summary>
        /// The binder makes Deserialize throw for any type that is not a Command, so T must be a
        /// command type or a base of one.
        /// </summary>
        private readonly BinaryFormatter _binaryFormatter = new BinaryFormatter { Binder = new CommandBinder() };

        /// <summary>
        /// Default constructor for a <see cref="PipeStreamReader{T}"/>
        /// </summary>
        /// <param name="stream">The <see cref="PipeStream"/> that we are using for IO transactions</param>
        public PipeStreamReader(PipeStream stream)
        {
            BaseStream = stream;
            // Captured once here; after that only ReadLength changes it, setting false when a read
            // returns no bytes.
            IsConnected = stream.IsConnected;
        }

        /// <summary>
        /// Represents the <see cref="PipeStream"/> that is connected to the endpoint we are communicating to/from
        /// </summary>
        public PipeStream BaseStream { get; }

        /// <summary>
        /// Returns true if the reader is currently connected to the endpoint, false if not
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Performs the reading step of an IO transaction
        /// </summary>
        /// <returns>An object that has been passed from the writing side of the IO transaction</returns>
        public T ReadObject()
        {
            var len = ReadLength();

            // Null means the other end closed the pipe; a zero length prefix is treated the same
            // way.
            return len == 0 ? null : ReadObject(len);
        }

        /// <summary>
        /// Gets the first value that we can assume is the length of the object being sent, returns 0 if nothing could be read
        /// so we can stop/break from the thread that would make this call.
        /// </summary>
        /// <returns>The length of the object being sent</returns>
        private int ReadLength()
        {
            var bytes = new byte[4];
            // The 4-byte prefix must arrive in one read: zero bytes means the pipe closed, any
            // other short count throws.
            var bytesRead = BaseStream.Read(bytes, 0, 4);

            if (bytesRead == 0)
            {
                IsConnected = false;
                return 0;
            }

            if (bytesRead != 4)
            {
                throw new IOException($"Expected 4 bytes but read {bytesRead}");
            }

            // The prefix is big-endian, matching PipeStreamWriter: bytes 00 00 01 00 give 256.
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(bytes, 0));
        }

        /// <summary>
        /// Uses the length that was read from the second value during an IO transaction to read an entire object form the pipe
        /// </summary>
        /// <param name="len">The length that we should read fully from the pipe</param>
        /// <returns>The encoded object that was passed from the write side of the IO transaction</returns>
        private T ReadObject(int len)
        {
            // A negative length from the prefix makes this allocation throw.
            var bytes = new byte[len];

            // A large object can arrive in several pieces, so reading goes on until all of it is in.
            for (int read = 0, count; read < len; read += count)
            {
                if ((count = BaseStream.Read(bytes, read, len - read)) == 0)
                {
                    throw new IOException($"Expected {len} bytes but read {read}");
                }
            }

            using (var memoryStream = new MemoryStream(bytes))
            {
                return (T) _binaryFormatter.Deserialize(memoryStream);
            }
        }

        /// <summary>
        /// Only commands cross the pipe: any other type in the stream is refused before it is made.
        /// </summary>
        private class CommandBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Type.GetType returns null for types it cannot load, and those are refused along
                // with non-commands.
                var type = Type.GetType($"{typeName}, {assemblyName}");
                if (type == null || !typeof(Command).IsAssignableFrom(type))
                {
                    throw new SerializationException($"{typeName} is not a command.");
                }

                return type;
            }
        }
    }
}

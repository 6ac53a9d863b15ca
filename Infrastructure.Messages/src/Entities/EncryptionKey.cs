/*
 * Holds a key identifier, key bytes and an IV, and converts the whole object to and from text.
 * AsBase64EncodedBytes binary-serializes the object, gzips the result and Base64-encodes it, and
 * the string constructor undoes those steps in reverse order. Deserialization goes through
 * CustomBinaryBinder, which rejects any serialized type name other than EncryptionKey's.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Infrastructure.Messages.Entities
{
    /// <summary>
    /// BinaryFormatter requires this attribute, or Serialize throws.
    /// </summary>
    [Serializable]
    public class EncryptionKey
    {
        #region Properties

        public string Identifier { get; set; }

        public byte[] Value { get; set; }

        public byte[] IV { get; set; }

        #endregion

        #region Constructors

        public EncryptionKey(string id, byte[] value, byte[] iv)
        {
            Identifier = id;
            Value = value;
            IV = iv;
        }

        /// <summary>
        /// Base64-decodes, decompresses and deserializes a temporary key, then copies its three
        /// properties onto this instance; malformed Base64 throws before any stream opens.
        /// </summary>
        public EncryptionKey(string encodedBytes)
        {
            byte[] localBytes = Convert.FromBase64String(encodedBytes);

            using (var compressedStream = new MemoryStream(localBytes))
            {
                using (var decompressedStream = new MemoryStream())
                {
                    using (var zipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
                    {
                        byte[] dataBuffer = new byte[512];

                        int bytesRead = 0;
                        // Read returns 0 only at the end of the data, so 512-byte chunks are
                        // copied until then.
                        do
                        {
                            bytesRead = zipStream.Read(dataBuffer, 0, 512);

                            if (bytesRead > 0)
                            {
                                decompressedStream.Write(dataBuffer, 0, bytesRead);
                            }
                        }
                        while (bytesRead > 0);
                    }

                    // Writing left the position at the end, so Deserialize would find no data
                    // without this rewind.
                    decompressedStream.Seek(0, SeekOrigin.Begin);

                    var formatter = new BinaryFormatter { Binder = new CustomBinaryBinder() };
                    var newKey = (EncryptionKey)formatter.Deserialize(decompressedStream);

                    Identifier = newKey.Identifier;
                    Value = newKey.Value;
                    IV = newKey.IV;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Produces the string the string constructor accepts, so Identifier, Value and IV survive
        /// the round trip.
        /// </summary>
        public string AsBase64EncodedBytes()
        {
            using (var decompressedStream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(decompressedStream, this);

                byte[] inBuffer = decompressedStream.ToArray();

                using (var compressEncodedStream = new MemoryStream())
                {
                    // Disposing the compressor flushes its final block, which is why ToArray is
                    // read only after this block closes.
                    using (var compressStreamer = new GZipStream(compressEncodedStream, CompressionMode.Compress))
                    {
                        compressStreamer.Write(inBuffer, 0, inBuffer.Length);
                    }

                    return Convert.ToBase64String(compressEncodedStream.ToArray());
                }
            }
        }

        #endregion
    }

    internal sealed class CustomBinaryBinder : SerializationBinder
    {
        #region Methods

        /// <summary>
        /// Compares the type name exactly and ignores assemblyName.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName.Equals("Infrastructure.Messages.Entities.EncryptionKey") == false)
            {
                throw new SerializationException("Failed to deserialize only EncryptionKey is permitted");
            }

            return typeof(EncryptionKey);
        }

        #endregion
    }
}

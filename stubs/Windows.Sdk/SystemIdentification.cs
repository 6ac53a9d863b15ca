// Stand-in for the Windows Runtime calls of 011 CommunicationDeviceDataProvider (Windows SDK
// contracts, not served): the publisher-scoped system id, read here from the machine id that
// systemd/dbus keep (/etc/machine-id), and a reader over the bytes it returns.
using System;
using System.IO;
using System.Text;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    public class DataReader
    {
        private readonly byte[] bytes;

        private DataReader(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer) => new DataReader(((ByteBuffer)buffer).Bytes);

        public void ReadBytes(byte[] value) => Array.Copy(bytes, value, Math.Min(bytes.Length, value.Length));
    }

    internal class ByteBuffer : IBuffer
    {
        public ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; }

        public uint Length => (uint)Bytes.Length;
    }
}

namespace Windows.System.Profile
{
    using Windows.Storage.Streams;

    public class SystemIdentificationInfo
    {
        internal SystemIdentificationInfo(IBuffer id)
        {
            Id = id;
        }

        public IBuffer Id { get; }
    }

    public static class SystemIdentification
    {
        public static SystemIdentificationInfo GetSystemIdForPublisher()
        {
            var machineId = File.ReadAllText("/etc/machine-id").Trim();
            return new SystemIdentificationInfo(new ByteBuffer(Encoding.ASCII.GetBytes(machineId)));
        }
    }
}

/*
 * Wraps one native security buffer in a descriptor laid out for marshaling to the SSPI calls in
 * SspiContext. Each constructor builds a SecurityBuffer, copies it into newly allocated unmanaged
 * memory and keeps only the pointer. The SecurityBuffer property and ToArray read the structure
 * back from that memory. Dispose, which the finalizer also runs, disposes the read-back buffer and
 * frees the memory.
 */
using System;
using System.Runtime.InteropServices;

namespace Evrania.Windows.Security.Sspi.Model
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SecurityBufferDescriptor : IDisposable
    {
        private readonly int ulVersion;
        /// <summary>
        /// The descriptor describes exactly one buffer, matching the single structure stored at
        /// pBuffers; ulVersion stays at its default of 0.
        /// </summary>
        private readonly int cBuffers = 1;
        private IntPtr pBuffers;

        public SecurityBufferDescriptor(SecurityBufferType bufferType, int bufferSize)
        {
            var buffer = new SecurityBuffer(bufferType, bufferSize);
            try
            {
                pBuffers = Marshal.AllocHGlobal(Marshal.SizeOf<SecurityBuffer>(buffer));
                Marshal.StructureToPtr(buffer, pBuffers, false);
            }
            catch
            {
                // If allocation or copying throws, the buffer is disposed here so it does not
                // leak, and the exception is rethrown.
                buffer.Dispose();
                throw;
            }
        }

        public SecurityBufferDescriptor(SecurityBufferType bufferType, byte[] data)
        {
            var buffer = new SecurityBuffer(bufferType, data);
            try
            {
                pBuffers = Marshal.AllocHGlobal(Marshal.SizeOf<SecurityBuffer>(buffer));
                Marshal.StructureToPtr(buffer, pBuffers, false);
            }
            catch
            {
                buffer.Dispose();
                throw;
            }
        }

        ~SecurityBufferDescriptor()
        {
            Dispose();
        }
        public void Dispose()
        {
            if (pBuffers != IntPtr.Zero)
            {
                try
                {
                    // The structure is read back from unmanaged memory because only the pointer is
                    // kept. The memory is freed in finally and the pointer zeroed, so a second
                    // Dispose does nothing.
                    Marshal.PtrToStructure<SecurityBuffer>(pBuffers).Dispose();
                }
                finally
                {
                    Marshal.FreeHGlobal(pBuffers);
                    pBuffers = IntPtr.Zero;
                }
            }
            GC.SuppressFinalize(this);
        }

        public SecurityBuffer SecurityBuffer
        {
            get
            {
                if (pBuffers == IntPtr.Zero)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                return Marshal.PtrToStructure<SecurityBuffer>(pBuffers);
            }
        }

        public byte[] ToArray()
        {
            byte[] result = null;
            var buffer = this.SecurityBuffer;
            // An empty buffer gives null rather than a zero-length array, which is why the logging
            // in SspiContext uses ?. and ??.
            if (buffer.cbBuffer > 0)
            {
                result = new byte[buffer.cbBuffer];
                Marshal.Copy(buffer.pvBuffer, result, 0, buffer.cbBuffer);
            }
            return result;
        }

        public override string ToString()
        {
            return this.SecurityBuffer.ToString();
        }
    }
}

/*
 * Declares the kernel32 WaitNamedPipe import. It waits up to the given number of milliseconds for
 * the named pipe to become available.
 */
using System.Runtime.InteropServices;

namespace Infrastructure.Services.Frameworks
{
    internal static class Win32Methods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool WaitNamedPipe(string name, int timeout);
    }
}

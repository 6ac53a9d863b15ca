/*
 * Identifies the process at the other end of a named pipe by asking the Windows kernel for the
 * client or server process identifier of a pipe handle. IsClientConnectionValid checks that
 * identifier against an expected one, and IsServerConnectionValid compares the server process's
 * name with an expected name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Infrastructure.Services.Extensions.Process;

namespace Infrastructure.Services.Transports.Pipes
{
    internal class NamedPipeUtility
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(SafeHandle Pipe, out uint ClientProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(SafeHandle Pipe, out uint ServerProcessId);

        internal static bool IsClientConnectionValid(SafeHandle handle, int processIdentifier)
        {
            var clientProcessIdentifier = GetClientProcessIdentifier(handle);

            // For example, with processIdentifier 0 any client passes. With 1234, only a client
            // whose identifier is 1234 or the current process's own passes.
            return clientProcessIdentifier == processIdentifier ||
                   clientProcessIdentifier == Process.GetCurrentProcess().Id || processIdentifier == 0;
        }

        internal static bool IsServerConnectionValid(SafeHandle handle, String processName)
        {
            var serverProcess = Process.GetProcessById(GetServerProcessIdentifier(handle));

            // Mono names another managed process after the runtime (mono-sgen); its program is the
            // first .exe on its command line.
            var serverProcessName = Type.GetType("Mono.Runtime") == null ? serverProcess.ProcessName
                : Path.GetFileNameWithoutExtension(serverProcess.GetArguments().Split(' ').FirstOrDefault(a => a.EndsWith(".exe")) ?? serverProcess.ProcessName);

            // This is a case-sensitive comparison. Both ProcessName and
            // GetFileNameWithoutExtension drop the .exe extension, so the expected name must not
            // include it.
            return serverProcessName == processName;
        }

        internal static int GetClientProcessIdentifier(SafeHandle handle)
        {
            GetNamedPipeClientProcessId(handle, out var identifier);

            // The unsigned identifier is cast to int so it can be compared with Process.Id values.
            return (int) identifier;
        }

        internal static int GetServerProcessIdentifier(SafeHandle handle)
        {
            GetNamedPipeServerProcessId(handle, out var identifier);

            return (int) identifier;
        }
    }
}

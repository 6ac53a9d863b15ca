/*
 * Exposes ProcessExtensionsStatics' session and server checks, plus lookup of processes by name,
 * through IProcessExtension so that callers can be given a substitute.
 */
namespace Infrastructure.Services.Extensions.Process
{
    using System.Collections.Generic;
    using System.Linq;

    public class ProcessExtension : IProcessExtension
    {
        /// <summary>
        /// The name is given without its extension; the array is empty when no such process runs.
        /// </summary>
        public System.Diagnostics.Process[] GetContainerProcesses(string processName) => System.Diagnostics.Process.GetProcessesByName(processName);

        public IEnumerable<UserSession> GetSessions() => ProcessExtensionsStatics.GetSessions();

        public uint GetActiveSessionIdenfier() => ProcessExtensionsStatics.GetActiveSessionIdenfier();

        /// <summary>
        /// Reads the session list again on each call and gives null when no session has that
        /// number. Sessions are numbered from 1, so 0 always gives null.
        /// </summary>
        public string GetSecurityIdentifier(uint sessionId) => GetSessions().FirstOrDefault(s => s.SessionIdentifier == sessionId)?.SecurityIdentifier;

        public bool IsActualServer() => ProcessExtensionsStatics.IsActualServer();

        public bool IsMultiUserServer() => ProcessExtensionsStatics.IsMultiUserServer();
    }
}

namespace Infrastructure.Services.Extensions.Process
{
    using System.Collections.Generic;

    /// <summary>
    /// The process and session calls of <see cref="ProcessExtensionsStatics"/>, for injection.
    /// </summary>
    public interface IProcessExtension
    {
        System.Diagnostics.Process[] GetContainerProcesses(string processName);

        IEnumerable<UserSession> GetSessions();

        uint GetActiveSessionIdenfier();

        string GetSecurityIdentifier(uint sessionId);

        bool IsActualServer();

        bool IsMultiUserServer();
    }
}

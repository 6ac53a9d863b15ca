namespace Infrastructure.Services.Extensions.Process
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Principal;
    using NServiceBus.Logging;

    /// <summary>
    /// User sessions and process start-up of this machine.
    /// </summary>
    public static class ProcessExtensionsStatics
    {
        /// <summary>Mandatory integrity labels (medium and high).</summary>
        public const string ML_MEDIUM = "S-1-16-8192";
        public const string ML_HIGH = "S-1-16-12288";

        /// <summary>The privileges a process token can hold.</summary>
        public static readonly IEnumerable<string> ALL_PRIVS = new[]
        {
            "SeAssignPrimaryTokenPrivilege", "SeAuditPrivilege", "SeBackupPrivilege", "SeChangeNotifyPrivilege", "SeCreateGlobalPrivilege",
            "SeCreatePagefilePrivilege", "SeCreatePermanentPrivilege", "SeCreateSymbolicLinkPrivilege", "SeCreateTokenPrivilege", "SeDebugPrivilege",
            "SeImpersonatePrivilege", "SeIncreaseBasePriorityPrivilege", "SeIncreaseQuotaPrivilege", "SeIncreaseWorkingSetPrivilege", "SeLoadDriverPrivilege",
            "SeLockMemoryPrivilege", "SeManageVolumePrivilege", "SeProfileSingleProcessPrivilege", "SeRelabelPrivilege", "SeRemoteShutdownPrivilege",
            "SeRestorePrivilege", "SeSecurityPrivilege", "SeShutdownPrivilege", "SeSystemEnvironmentPrivilege", "SeSystemProfilePrivilege",
            "SeSystemtimePrivilege", "SeTakeOwnershipPrivilege", "SeTcbPrivilege", "SeTimeZonePrivilege", "SeUndockPrivilege"
        };

        /// <summary>
        /// Removes a privilege from a process token. A process here holds no Windows privileges,
        /// so there is none to remove and the request is met.
        /// </summary>
        public static bool DropPrivilege(IntPtr processHandle, string privilege)
        {
            return true;
        }

        /// <summary>
        /// Whether this machine runs a server edition of its system. Only Windows has server
        /// editions, so elsewhere it is not one.
        /// </summary>
        public static bool IsActualServer()
        {
            return System.Environment.OSVersion.Platform == PlatformID.Win32NT && Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType", "WinNT") as string != "WinNT";
        }

        /// <summary>A server that several users are logged on to at once.</summary>
        public static bool IsMultiUserServer()
        {
            return IsActualServer() && GetSessions().Count() > 1;
        }

        public static bool IsAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static bool IsNonAdminMultiUser()
        {
            return IsMultiUserServer() && !IsAdministrator();
        }

        /// <summary>
        /// FedRAMP mode: the machine setting HKLM\SOFTWARE\Evrania "Fedramp" = 1.
        /// </summary>
        public static bool IsFedramp()
        {
            return Convert.ToInt32(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Evrania", "Fedramp", 0) ?? 0) == 1;
        }

        /// <summary>
        /// The machine's direct IP override: HKLM\SOFTWARE\Evrania "DirectIpOverride" = enabled,
        /// disabled or monitor; anything else is Default.
        /// </summary>
        public static Entities.DirectIpOverrideEnum DirectIpOverride()
        {
            var value = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Evrania", "DirectIpOverride", null) as string;
            switch (value)
            {
                case "enabled": return Entities.DirectIpOverrideEnum.enabled;
                case "disabled": return Entities.DirectIpOverrideEnum.disabled;
                case "monitor": return Entities.DirectIpOverrideEnum.monitor;
                default: return Entities.DirectIpOverrideEnum.Default;
            }
        }

        /// <summary>The session of the user at the console: the first one logged on.</summary>
        public static uint GetActiveSessionIdenfier()
        {
            return GetSessions().FirstOrDefault()?.SessionIdentifier ?? 0;
        }

        public static bool UserSessionExists()
        {
            return GetSessions().Any();
        }

        public static string GetDomainQualifiedUsername(uint sessionId)
        {
            return GetSessions().FirstOrDefault(s => s.SessionIdentifier == sessionId)?.DomainQualifiedUsername;
        }

        /// <summary>
        /// Starts a program for the user of a session. Every process here runs under the one
        /// account that starts the agent, so it starts as the current user.
        /// </summary>
        public static int StartProcessAsUser(string path, string args, string workingDir, uint sessionId)
        {
            return Start(path, args, workingDir);
        }

        /// <summary>Starts the program once for each user session.</summary>
        public static List<int> StartProcessForAllUsers(ILog log, string path, string args, string workingDir)
        {
            var pids = new List<int>();
            foreach (var session in GetSessions())
            {
                log.Info($"StartProcessForAllUsers - {path} for {session.DomainQualifiedUsername} (session {session.SessionIdentifier})");
                pids.Add(StartProcessAsUser(path, args, workingDir, session.SessionIdentifier));
            }
            return pids;
        }

        public static List<int> StartProcessAsCurrentUser(string path, string args, string workingDir)
        {
            return new List<int> { Start(path, args, workingDir) };
        }

        /// <summary>
        /// Starts a program with a restricted token. Integrity levels and token privileges do not
        /// exist here, so it starts with the rights of the current process.
        /// </summary>
        public static int StartRestrictedProcess(string path, string args, string workingDir, string integrityLevel, HashSet<string> privsToKeep)
        {
            return Start(path, args, workingDir);
        }

        /// <summary>
        /// Starts a program with a Windows command line: its first token names the program and is
        /// not passed as an argument.
        /// </summary>
        private static int Start(string path, string commandLine, string workingDir)
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo(path, WithoutProgramName(commandLine))
            {
                WorkingDirectory = workingDir,
                UseShellExecute = false
            };
            return System.Diagnostics.Process.Start(startInfo).Id;
        }

        private static string WithoutProgramName(string commandLine)
        {
            commandLine = (commandLine ?? string.Empty).TrimStart();
            var end = commandLine.StartsWith("\"") ? commandLine.IndexOf('"', 1) + 1 : commandLine.IndexOf(' ');
            return end <= 0 ? string.Empty : commandLine.Substring(end).TrimStart();
        }

        /// <summary>
        /// The session of a process. Mono gives every process session 0, so there the session
        /// is the one of the user who owns the process.
        /// </summary>
        public static uint GetSessionIdentifier(this System.Diagnostics.Process process)
        {
            if (process.SessionId != 0 || Type.GetType("Mono.Runtime") == null)
                return (uint)process.SessionId;

            try
            {
                var uid = System.IO.File.ReadAllLines($"/proc/{process.Id}/status").First(l => l.StartsWith("Uid:")).Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
                var user = System.IO.File.ReadAllLines("/etc/passwd").Select(l => l.Split(':')).First(f => f.Length > 2 && f[2] == uid)[0];
                return GetSessions().FirstOrDefault(s => s.DomainQualifiedUsername.SanitizeUserName() == user)?.SessionIdentifier ?? 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>The command line a process was started with.</summary>
        public static string GetArguments(this System.Diagnostics.Process process)
        {
            try
            {
                return System.IO.File.ReadAllText($"/proc/{process.Id}/cmdline").Replace('\0', ' ').Trim();
            }
            catch (Exception)
            {
                return process.StartInfo.Arguments;
            }
        }

        /// <summary>
        /// The user name without its domain ("DOMAIN\user" gives "user"), as used in queue names;
        /// null stays null.
        /// </summary>
        public static string SanitizeUserName(this string userName)
        {
            return userName?.Substring(userName.LastIndexOf('\\') + 1);
        }

        /// <summary>
        /// The users logged on to this machine, one session each, numbered from 1 (0 is the
        /// services' session). Read from `who`; where it lists nobody, the user running this
        /// process is the one logged on.
        /// </summary>
        public static IEnumerable<UserSession> GetSessions()
        {
            var users = new List<string>();
            try
            {
                using (var who = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("who") { RedirectStandardOutput = true, UseShellExecute = false }))
                {
                    users.AddRange(who.StandardOutput.ReadToEnd().Split('\n').Select(l => l.Split(' ')[0]).Where(u => u.Length > 0));
                    who.WaitForExit();
                }
            }
            catch (Exception)
            {
            }

            if (users.Count == 0)
                users.Add(WindowsIdentity.GetCurrent().Name);

            return users.Distinct().Select((user, index) => new UserSession
            {
                SessionIdentifier = (uint)index + 1,
                DomainQualifiedUsername = user,
                Username = user.SanitizeUserName(),
                SecurityIdentifier = GetSecurityIdentifier(user),
                Station = "Console",
                State = SessionConnectStates.Active
            }).ToList();
        }

        /// <summary>
        /// The security identifier of an account; where the platform has no SIDs (Mono), the
        /// account name stands for it.
        /// </summary>
        public static string GetSecurityIdentifier(string domainQualifiedUsername)
        {
            try
            {
                return new NTAccount(domainQualifiedUsername).Translate(typeof(SecurityIdentifier)).Value;
            }
            catch (Exception)
            {
                return domainQualifiedUsername;
            }
        }
    }
}

namespace Infrastructure.Services.Extensions.Process
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Principal;

    /// <summary>
    /// User sessions and process start-up of this machine.
    /// </summary>
    public static class ProcessExtensionsStatics
    {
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
        internal static string GetSecurityIdentifier(string domainQualifiedUsername)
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

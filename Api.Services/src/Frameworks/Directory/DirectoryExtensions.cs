using System;
using System.DirectoryServices;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Infrastructure.Services.Interfaces;

namespace Api.Services.Frameworks.Directory
{
    /// <summary>
    /// Domain and Azure AD lookups of this machine and its users, through Netapi32 and LDAP.
    /// </summary>
    public class DirectoryExtensions : IDirectoryExtensions
    {
        public DirectoryExtensions(IDefineEnvironment environment)
        {
            Environment = environment;
        }

        private IDefineEnvironment Environment { get; }

        /// <summary>
        /// The address of the Azure AD account the machine is joined with; null when it is not
        /// joined. The join information is the machine's, so every session gets the same address.
        /// </summary>
        public string GetAzureEmailAddress(uint sessionIdentifier)
        {
            var result = DirectoryPInvoke.NetGetAadJoinInformation(null, out var joinInfo);
            using (joinInfo)
            {
                if (result != DirectoryPInvoke.ErrorSuccess || joinInfo == null || joinInfo.IsInvalid)
                    return null;

                return joinInfo.UserInfo?.UserEmail ?? joinInfo.JoinUserEmail;
            }
        }

        /// <summary>
        /// Reads the given attribute (e.g. "mail") of the directory account with this security
        /// identifier, or, failing that, with this account name.
        /// </summary>
        public string GetADEmailAddress(string securityIdentifier, string username, string ldapEmailProperty)
        {
            try
            {
                using (var searcher = new DirectorySearcher(new DirectoryEntry($"LDAP://{GetDomainName()}")))
                {
                    searcher.PropertiesToLoad.Add(ldapEmailProperty);
                    searcher.Filter = $"(|(objectSid={securityIdentifier})(sAMAccountName={username}))";
                    var result = searcher.FindOne();
                    return result?.Properties[ldapEmailProperty].Cast<object>().FirstOrDefault()?.ToString();
                }
            }
            catch (Exception ex)
            {
                Environment.Log.Warn($"{nameof(GetADEmailAddress)} - {username}: {ex.Message}");
                return null;
            }
        }

        public bool IsDomainJoined()
        {
            return GetJoinStatus(out _) == DirectoryPInvoke.NetJoinStatus.NetSetupDomainName;
        }

        /// <summary>The machine's domain has a name that resolves on the network.</summary>
        public bool IsDomainReachable()
        {
            try
            {
                return System.Net.Dns.GetHostAddresses(GetDomainName()).Any();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private string GetDomainName()
        {
            GetJoinStatus(out var name);
            return name;
        }

        private static DirectoryPInvoke.NetJoinStatus GetJoinStatus(out string name)
        {
            name = null;
            if (DirectoryPInvoke.NetGetJoinInformation(null, out var buffer, out var status) != DirectoryPInvoke.ErrorSuccess)
                return DirectoryPInvoke.NetJoinStatus.NetSetupUnknownStatus;

            name = Marshal.PtrToStringUni(buffer);
            DirectoryPInvoke.NetApiBufferFree(buffer);
            return status;
        }
    }
}

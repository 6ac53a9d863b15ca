/*
 * Declares email lookups for a session number or an AD account, plus domain-join and reachability
 * checks.
 */
namespace Api.Services.Frameworks.Directory
{
    public interface IDirectoryExtensions
    {
        string GetAzureEmailAddress(uint sessionIdentifier);

        string GetADEmailAddress(string securityIdentifier, string username, string ldapEmailProperty);

        bool IsDomainJoined();

        bool IsDomainReachable();
    }
}

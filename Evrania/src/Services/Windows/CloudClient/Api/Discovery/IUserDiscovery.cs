/*
 * Contract for finding a mailbox's grid and auth methods, and for spotting legacy discovery URLs.
 */
namespace Evrania.Services.Windows.CloudClient.Api.Discovery
{
    public interface IUserDiscovery
    {
        UserDiscoveryResponse DiscoverMsoServiceAddress(string mailbox, string gridName);
        bool IsLegacyDiscoveryUrl(string discoveryUrl);
    }
}

/*
 * Network transitions: went offline, came online, or the network itself changed.
 */
namespace Dns.Services.Entities
{
    public enum NetworkStates
    {
        GoneOffline,
        GoneOnline,
        NetworkChanged,
    }
}

/*
 * Connectivity outcomes: captive portal detected, not detected, offline, or error.
 */
namespace Dns.Services.Entities
{
    public enum CaptiveStates
    {
        Detected,
        Undetected,
        Offline,
        Error,
    }
}

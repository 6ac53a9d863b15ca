/*
 * Message carrying the DNS proxy's protection state and server availability.
 */
using Dns.Messages.Entities;

namespace Dns.Messages.Actions
{
    public interface ProtectionUpdated
    {
        ProtectionStates Protection { get; set; }
        bool DnsServerAvailable { get; set; }
    }
}

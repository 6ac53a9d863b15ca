/*
 * Event contract carrying a DiscoveryInfo with its region names.
 */
namespace Api.Messages.Events
{
    public interface DiscoveryUpdated
    {
        DiscoveryInfo Discovery { get; set; }
    }
}

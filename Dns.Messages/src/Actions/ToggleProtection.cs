/*
 * Message whose Enabled flag carries the requested protection switch.
 */
namespace Dns.Messages.Actions
{
    public interface ToggleProtection
    {
        bool Enabled { get; set; }
    }
}

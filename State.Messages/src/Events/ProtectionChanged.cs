/*
 * Event contract that pairs a ProtectionState value with a ProtectionInfo set of flags.
 */
using State.Messages.Entities;

namespace State.Messages.Events
{
    public interface ProtectionChanged
    {
        ProtectionState State { get; set; }
        ProtectionInfo Info { get; set; }
    }
}

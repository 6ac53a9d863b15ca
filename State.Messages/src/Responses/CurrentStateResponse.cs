/*
 * Response contract that reports the current ProtectionState alone, with no ProtectionInfo.
 */
using State.Messages.Entities;

namespace State.Messages.Responses
{
    public interface CurrentStateResponse
    {
        ProtectionState State { get; set; }
    }
}

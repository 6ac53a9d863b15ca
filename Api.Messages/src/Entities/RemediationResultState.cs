/*
 * Outcome of a remediation attempt; Success is zero and so the default.
 */
namespace Api.Messages.Entities
{
    public enum RemediationResultState
    {
        Success,
        NotFound,
        Failed
    }
}

/*
 * A message contract carrying a user and content for a remediation toast.
 */
namespace Frontend.Messages.Actions
{
    public interface DisplayRemediationToast
    {
        string User { get; set; }
        string Content { get; set; }
    }
}

namespace Deployment.Messages.Actions
{
    /// <summary>
    /// The user's request; the handler installs the update with progress shown.
    /// </summary>
    public interface StartUpdate
    {
    }
}

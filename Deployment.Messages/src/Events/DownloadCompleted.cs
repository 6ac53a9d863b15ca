namespace Deployment.Messages.Events
{
    public interface DownloadCompleted
    {
        /// <summary>
        /// False when the download failed or its hash differed.
        /// </summary>
        bool Success { get; set; }
    }
}

namespace Deployment.Messages.Events
{
    public interface DownloadProgressed
    {
        /// <summary>
        /// Share of BytesToReceive received, e.g. 512 of 1024 bytes is 50.
        /// </summary>
        int ProgressPercent { get; set; }
        long BytesReceived { get; set; }
        long BytesToReceive { get; set; }
    }
}

/*
 * Describes an available update: version, file name, SHA-256 hash text, download address and a
 * SilentUpdate flag.
 */
namespace Api.Messages.Events
{
    public class NewUpdateInfo
    {
        public string Version { get; set; }
        public string FileName { get; set; }
        public string FileHashSha256 { get; set; }
        public string DownloadUrl { get; set; }
        public bool SilentUpdate { get; set; }
    }
}

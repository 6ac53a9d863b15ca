using System;

namespace Api.Services.Entities
{
    /// <summary>
    /// Represents a container for the update info.
    /// </summary>
    
    public class UpdateInfo
    {
        /// <summary>
        /// Initialises the container element with version, name and hash values.
        /// </summary>
        /// <param name="version">Version</param>
        /// <param name="fileName">File Name</param>
        /// <param name="sha256">SHA256 Hash</param>
        /// <param name="downloadUri">Download Uri</param>
        public UpdateInfo(Version version, string fileName, string sha256, string downloadUri)
        {
            // Version.Build and Version.Revision are -1 when the source version was built from
            // fewer components; clamping to 0 keeps the four-part version comparable, e.g. 2.3.1
            // becomes 2.3.1.0 and 2.3 becomes 2.3.0.0.
            Version = new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
            FileName = fileName;
            FileHashSha256 = sha256;
            DownloadUrl = downloadUri;
        }

        /// <summary>
        /// Version number.
        /// </summary>
        public Version Version { get; set; }

        /// <summary>
        /// Update file name.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// SHA256 hash value.
        /// </summary>
        public string FileHashSha256 { get; set; }

        /// <summary>
        /// Download Url.
        /// </summary>
        public string DownloadUrl { get; set; }
    }
}

/*
 * Plain settable data record pairing a Version with a file name, hash string and download URL.
 */
using System;

namespace Api.Messages.Events
{
    public class VersionInfo
    {
        public Version Version { get; set; }

        public string FileName { get; set; }

        public string FileHashSha256 { get; set; }

        public string DownloadUrl { get; set; }

    }
}

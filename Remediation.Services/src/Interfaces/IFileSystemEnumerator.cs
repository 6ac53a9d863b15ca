using System.Collections.Generic;
using System.IO;
using Remediation.Services.Entities;

namespace Remediation.Services.Interfaces
{
    public interface IFileSystemEnumerator
    {
        /// <summary>The files under the root whose size is that of one of the hashes.</summary>
        IEnumerable<FileInfo> Search(string rootPath, string searchPattern, SearchOption option, HashCollection hashes);
    }
}

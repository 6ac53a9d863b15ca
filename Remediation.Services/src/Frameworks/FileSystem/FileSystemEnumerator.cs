/*
 * Collects the file size of every hash, then walks the tree from the root with an explicit stack.
 * It keeps each file matching the pattern whose length is one of those sizes. It compares sizes
 * only, not contents.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Remediation.Services.Entities;
using Remediation.Services.Interfaces;

namespace Remediation.Services.Frameworks.FileSystem
{
    /// <summary>
    /// Walks a folder tree for files of a size some hash has; folders that cannot be read are
    /// passed over.
    /// </summary>
    public class FileSystemEnumerator : IFileSystemEnumerator
    {
        public IEnumerable<FileInfo> Search(string rootPath, string searchPattern, SearchOption option, HashCollection hashes)
        {
            // FileSize is a ulong cast to long so it compares with FileInfo.Length. The set makes
            // each check one lookup.
            var sizes = new HashSet<long>(hashes.Hashes.Values.SelectMany(h => h).Select(h => (long)h.FileSize));
            var results = new List<FileInfo>();
            var folders = new Stack<DirectoryInfo>();
            folders.Push(new DirectoryInfo(rootPath));

            while (folders.Count > 0)
            {
                var folder = folders.Pop();
                try
                {
                    // For example, hashes of sizes 1024 and 2048 keep a 1024-byte file and pass
                    // over a 1000-byte one.
                    results.AddRange(folder.GetFiles(searchPattern).Where(f => sizes.Contains(f.Length)));
                    // Reparse points such as symbolic links and junctions are not entered, so a
                    // link back up the tree cannot loop the walk.
                    if (option == SearchOption.AllDirectories)
                        foreach (var child in folder.GetDirectories().Where(d => (d.Attributes & FileAttributes.ReparsePoint) == 0))
                            folders.Push(child);
                }
                catch (System.UnauthorizedAccessException)
                {
                }
                catch (IOException)
                {
                }
            }

            return results;
        }
    }
}

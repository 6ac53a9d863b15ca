// Stand-in for the Windows Installer (msiexec), which is Windows-only: "msiexec /i <package>"
// installs the package by keeping it in the Installed folder beside it; the file's time is the
// install date. Exit code 0 on success, 1619 when the package cannot be opened (as msiexec).
using System;
using System.IO;

namespace Msiexec
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var index = Array.FindIndex(args, a => string.Equals(a, "/i", StringComparison.OrdinalIgnoreCase));
            if (index < 0 || index + 1 >= args.Length || !File.Exists(args[index + 1]))
                return 1619;

            var installed = Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installed")).FullName;
            File.Copy(args[index + 1], Path.Combine(installed, Path.GetFileName(args[index + 1])), true);
            File.SetLastWriteTimeUtc(Path.Combine(installed, Path.GetFileName(args[index + 1])), DateTime.UtcNow);
            Console.WriteLine($"Installed {Path.GetFileName(args[index + 1])}");
            return 0;
        }
    }
}

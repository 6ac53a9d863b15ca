using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Deployment.Services.Frameworks
{
    /// <summary>
    /// Runs the Windows Installer on an update package, and tells when the product was installed.
    /// Where msiexec.exe lies beside the binaries (its stand-in here), that one is run.
    /// </summary>
    public static class InstallationAgent
    {
        private static string BaseDirectory => AppDomain.CurrentDomain.BaseDirectory;

        public static Process Install(string fileName)
        {
            var installer = Path.Combine(BaseDirectory, "msiexec.exe");
            return Process.Start(new ProcessStartInfo(File.Exists(installer) ? installer : "msiexec", $"/i \"{fileName}\" /qn /norestart") { UseShellExecute = false });
        }

        /// <summary>The time of the last package installed, else of the installed binaries.</summary>
        public static DateTime GetInstallDate()
        {
            var installed = Path.Combine(BaseDirectory, "Installed");
            var packages = Directory.Exists(installed) ? Directory.GetFiles(installed) : new string[0];
            return packages.Length > 0
                ? packages.Max(File.GetLastWriteTimeUtc)
                : File.GetLastWriteTimeUtc((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
        }
    }
}

/*
 * Downloads a file into an Updates folder under the application base directory, streaming it in
 * chunks and calling progress whenever the whole percent changes. It then hashes the saved file
 * with SHA-256 and compares the result with the expected value. Completed is always called once at
 * the end with the outcome and the path. Failures are logged rather than thrown, except those
 * raised by completed itself.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Infrastructure.Services.Interfaces;

namespace Deployment.Services.Frameworks
{
    /// <summary>
    /// Downloads an update into the Updates folder beside the binaries, reporting each percent,
    /// and accepts it only when its SHA-256 is the one announced.
    /// </summary>
    public class DownloadAgent
    {
        public DownloadAgent(IDefineEnvironment environment)
        {
            Environment = environment;
        }

        private IDefineEnvironment Environment { get; }

        public void DownloadUpdate(string sha256, string url, Func<int, Task> progress, Func<bool, string, Task> completed)
        {
            string fileName = null;
            var success = false;
            try
            {
                // CreateDirectory returns the existing folder when it is already there.
                var folder = Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updates")).FullName;
                // Only the last segment of the URL's path is used, without the query:
                // ".../files/setup.msi?x=1" gives setup.msi. File.Create overwrites any earlier
                // file with that name.
                fileName = Path.Combine(folder, Path.GetFileName(new Uri(url).AbsolutePath));

                using (var response = (HttpWebResponse)WebRequest.Create(url).GetResponse())
                using (var source = response.GetResponseStream())
                using (var target = File.Create(fileName))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    var reported = -1;
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        target.Write(buffer, 0, read);
                        received += read;
                        // A ContentLength of -1 means the length is unknown, and then only 0 is
                        // reported. For 5,000,000 of 10,000,000 bytes received, the percent is 50.
                        var percent = response.ContentLength > 0 ? (int)(received * 100 / response.ContentLength) : 0;
                        // Only changes are reported, so a large chunk can jump several percents at
                        // once, for example from 10 to 13.
                        if (percent != reported)
                            progress(reported = percent).Wait();
                    }
                }

                using (var sha = SHA256.Create())
                using (var file = File.OpenRead(fileName))
                    success = string.Equals(BitConverter.ToString(sha.ComputeHash(file)).Replace("-", string.Empty), sha256, StringComparison.OrdinalIgnoreCase);

                if (!success)
                    Environment.Log.Error($"DownloadUpdate - {fileName} does not have the announced SHA-256 {sha256}.");
            }
            catch (Exception ex)
            {
                Environment.Log.Error($"DownloadUpdate - {url}: {ex.Message}", ex);
            }

            // Reached on every path. fileName is null if the failure came before it was set, and
            // success is false after any exception.
            completed(success, fileName).Wait();
        }
    }
}

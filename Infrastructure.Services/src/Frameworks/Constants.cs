namespace Infrastructure.Services.Frameworks
{
    using System;
    using System.IO;

    /// <summary>
    /// The agent's folders, all under the folder that holds its binaries.
    /// </summary>
    public static class Constants
    {
        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        public static string LogsDirectory => Path.Combine(BaseDirectory, "Logs");

        public static string LogsExportDirectory => Path.Combine(LogsDirectory, "Export");

        public static string StatesDirectory => Path.Combine(BaseDirectory, "States");

        public static string DumpsDirectory => Path.Combine(BaseDirectory, "Dumps");
    }
}

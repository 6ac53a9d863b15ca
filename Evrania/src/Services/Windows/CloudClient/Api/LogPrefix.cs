/*
 * Holds fixed short tags, grouped under Area, that are put in front of log messages so entries can
 * be searched by subsystem.
 */
namespace Evrania.Services.Windows.CloudClient.Api
{
    /// <summary>
    /// Contains predetermined constants for use as prefixes for log message values to facilitate analysis.
    /// </summary>
    public static class LogPrefix
    {
        /// <summary>
        /// Area only groups constants and has no instance members, so tags are read as
        /// LogPrefix.Area.Name.
        /// </summary>
        public struct Area
        {
            /// <summary>
            /// Every tag is three to five uppercase letters. Because they are const, their values
            /// are copied into calling assemblies at compile time, so changing one needs those
            /// callers rebuilt.
            /// </summary>
            public const string Discovery = "DISCO";
            public const string Authentication = "AUTH";
            public const string RegisterDevice = "REGDC";
            public const string Padea = "PADEA";
            /// <summary>
            /// Some tags do not echo the member name, such as SecureMessaging as "CCM" and
            /// Persistence as "DATA", so log searches must use the value.
            /// </summary>
            public const string SecureMessaging = "CCM";
            public const string GPD = "GPD";
            public const string LFS = "LFS";
            public const string Persistence = "DATA";
            public const string Capabilities = "CAPS";
            public const string MailCache = "CACHE";
            public const string SendMessage = "SEND";
            public const string Feedback = "FBACK";
            public const string Continuity = "CONT";
            public const string PerformanceCounters = "PERF";
            public const string ApiCall = "API";
            public const string MswCall = "MSW";
            public const string Configuration = "CFG";
            public const string Migration = "MIGR";
            public const string AsyncOp = "ASYNC";
            public const string Host = "HOST";
            public const string MessageProcessing = "MSG";
            public const string SpamPhishing = "SPAM";
            public const string Impersonation = "IMPRS";
            public const string AutoUpdate = "UPDAT";
            public const string WebBrowser = "WEBBR";
            public const string Jive = "JIVE";
        }
    }
}

using System;
using System.Runtime.InteropServices;

namespace Frontend.Services.Extensions
{
    public static class CredentialsExtensions
    {
        private const int InternetOptionEndBrowserSession = 42;

        [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr internet, int option, IntPtr buffer, int length);

        /// <summary>
        /// Ends the browser session, so the credentials and session cookies it cached are not
        /// reused by the next sign-in page.
        /// </summary>
        public static void FlushCredentials()
        {
            InternetSetOption(IntPtr.Zero, InternetOptionEndBrowserSession, IntPtr.Zero, 0);
        }
    }
}

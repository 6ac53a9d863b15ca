using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Frontend.Services.Extensions
{
    /// <summary>
    /// The current user's Internet Explorer cookies, through WinINet.
    /// </summary>
    public static class CookieHelper
    {
        private const int InternetCookieHttpOnly = 0x2000;
        private const int ErrorNoMoreItems = 259;

        [DllImport("wininet.dll", EntryPoint = "InternetGetCookieExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool InternetGetCookieEx(string url, string cookieName, StringBuilder cookieData, ref int size, int flags, IntPtr reserved);

        [DllImport("wininet.dll", EntryPoint = "InternetSetCookieExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int InternetSetCookieEx(string url, string cookieName, string cookieData, int flags, IntPtr reserved);

        /// <summary>
        /// True when the url has a cookie, false when it has none, null when the lookup failed.
        /// </summary>
        public static bool? DoesCookieExist(string url)
        {
            var size = 0;
            if (InternetGetCookieEx(url, null, null, ref size, InternetCookieHttpOnly, IntPtr.Zero))
            {
                return size > 0;
            }

            return Marshal.GetLastWin32Error() == ErrorNoMoreItems ? false : (bool?)null;
        }

        /// <summary>
        /// Writes a Set-Cookie style cookie for the url; false when it was refused.
        /// </summary>
        public static bool? SetCookie(string url, string cookie)
        {
            return InternetSetCookieEx(url, null, cookie, InternetCookieHttpOnly, IntPtr.Zero) != 0;
        }
    }
}

using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Frontend.Services.Frameworks.Security
{
    [SuppressUnmanagedCodeSecurity]
    public static class SecureStringExtensions
    {
        /// <summary>
        /// Converts the given <see cref="SecureString"/> to a String instance.
        /// </summary>
        public static String ToUnsecureString(this SecureString secureString)
        {
            String unsecureString;
            IntPtr unmanagedString = IntPtr.Zero;

            // Null and empty input return String.Empty without allocating a BSTR.
            if (secureString == null || secureString.Length == 0)
            {
                return String.Empty;
            }
            try
            {
                // Convert the SecureString to a managed BSTR
                unmanagedString = Marshal.SecureStringToBSTR(secureString);

                // Convert the managed BSTR to a managed string
                unsecureString = Marshal.PtrToStringBSTR(unmanagedString);
            }
            finally
            {
                // ZeroFreeBSTR clears the plaintext before freeing it. The returned managed string
                // is not cleared and lives until garbage collection.
                if (unmanagedString != IntPtr.Zero)
                {
                    // Free the BSTR
                    Marshal.ZeroFreeBSTR(unmanagedString);
                }
            }
            return unsecureString;
        }
    }
}

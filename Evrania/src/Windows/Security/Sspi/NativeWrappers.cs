/*
 * Lists the SSPI security packages installed on the machine, read from the native
 * EnumerateSecurityPackages call and cached in a static list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Evrania.Windows.Security.Sspi.Model;

namespace Evrania.Windows.Security.Sspi
{
    internal static class NativeWrappers
    {
        private static readonly List<SecurityPackageInfo> SecurityPackageInfos = new List<SecurityPackageInfo>();

        public static IEnumerable<SecurityPackageInfo> InstalledSecurityPackages
        {
            get
            {
                // The cache is filled only while empty, so an enumeration that returns no packages
                // is repeated on the next read.
                if (SecurityPackageInfos.Count == 0)
                {
                    int number;
                    IntPtr ptr;
                    var status = unchecked((SecurityStatus)NativeMethods.EnumerateSecurityPackages(out number, out ptr));
                    // A non-zero status throws SspiException before the buffer is read.
                    if (status != 0)
                        throw new SspiException(status);
                    try
                    {
                        var sizeOfStructure = Marshal.SizeOf(typeof(SecurityPackageInfo));
                        var current = ptr;
                        // The native buffer is a packed array: with three entries of size S, items
                        // are read at offsets 0, S and 2S.
                        for (var i = 0; i < number; i++)
                        {
                            // This is yuk, but it is how it has to work.
                            var item = current.PtrToStructure<SecurityPackageInfo>();
                            current = current.Add(sizeOfStructure);
                            SecurityPackageInfos.Add(item);
                        }
                    }
                    finally
                    {
                        // The buffer is freed even if marshalling an entry throws.
                        NativeMethods.FreeContextBuffer(ptr);
                    }
                }

                return SecurityPackageInfos;
            }
        }
    }
}

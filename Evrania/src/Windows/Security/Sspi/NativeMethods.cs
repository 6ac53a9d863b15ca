/*
 * Declares P/Invoke entry points into secur32.dll for SSPI. They cover querying and enumerating
 * security packages, acquiring and freeing credential handles, building a client security context
 * over one or more rounds, completing tokens and deleting contexts. Under SSPI the usual order is:
 * acquire a credential handle, call the first InitializeSecurityContext overload with no context
 * or input, then call the second overload with the returned context and the server's token until a
 * final status arrives. Each handle and buffer is then released with its matching free call.
 */
using System;
using System.Runtime.InteropServices;

using Evrania.Windows.Security.Sspi.Model;

namespace Evrania.Windows.Security.Sspi
{
    using System.Security.Principal;

    // Native methods for sspi.
    // Return type uint is acually a 4 byte NTSTATUS value - an unsigned int.
    // Decoded using NtStatusException.
    // Where the return type is int, this is still an NTSTATUS value.
    internal static class NativeMethods
    {
        private const string SecurityDllName = "secur32.dll";

        /// <summary>
        /// The package information buffer is allocated by the library and must be released with
        /// FreeContextBuffer.
        /// </summary>
        [DllImport(SecurityDllName, SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern int QuerySecurityPackageInfo(
            [In, MarshalAs(UnmanagedType.LPTStr)] string pszPackageName,
            out IntPtr ppPackageInfo
            );

        /// <summary>
        /// pcPackages receives the number of entries in the returned array, which is also released
        /// with FreeContextBuffer.
        /// </summary>
        [DllImport(SecurityDllName, SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern int EnumerateSecurityPackages(
            out int pcPackages,
            out IntPtr ppPackageInfo
            );

        [DllImport(SecurityDllName, SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern int FreeContextBuffer(
            IntPtr ppPackageInfo
            );

        /// <summary>
        /// The handle returned in phCredential must later be released with FreeCredentialsHandle.
        /// ptsExpiry receives the credential's expiry as a 64-bit time value.
        /// </summary>
        [DllImport(SecurityDllName, SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern int AcquireCredentialsHandle(
            string pszPrincipal,
            string pszPackage,
            CredentialUse fCredentialUse,
            IntPtr pvLogonID,
            IntPtr pAuthData,
            int pGetKeyFn,
            IntPtr pvGetKeyArgument,
            out SecurityHandle phCredential,
            out Int64 ptsExpiry
            );

        [DllImport(SecurityDllName, SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern int FreeCredentialsHandle(
            [In] ref SecurityHandle phCredential
            );

        /// <summary>
        /// First-round overload. phContext and pInput are IntPtr so that IntPtr.Zero can be passed,
        /// as SSPI expects before any context exists, and phNewContext is out because the library
        /// creates the context.
        /// </summary>
        [DllImport(SecurityDllName, SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern int InitializeSecurityContext(
            [In] ref SecurityHandle phCredential,
            IntPtr phContext,
            [In] string pszTargetName,
            int fContextReq,
            int Reserved1,
            Endianness TargetDataRep,
            IntPtr pInput,
            int Reserved2,
            out SecurityHandle phNewContext,
            [In, Out] SecurityBufferDescriptor pOutput,
            out UInt32 pfContextAttr,
            out Int64 ptsExpiry
            );

        /// <summary>
        /// Continuation overload. It takes the existing context and the server's token, and
        /// phNewContext is ref so the same handle is updated in place. Rounds repeat while
        /// SEC_I_CONTINUE_NEEDED is returned.
        /// </summary>
        [DllImport(SecurityDllName, SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern int InitializeSecurityContext(
            [In] ref SecurityHandle phCredential,
            [In] ref SecurityHandle phContext,
            [In] string pszTargetName,
            int fContextReq,
            int Reserved1,
            Endianness TargetDataRep,
            [In] SecurityBufferDescriptor pInput,
            int Reserved2,
            ref SecurityHandle phNewContext,
            [In, Out] SecurityBufferDescriptor pOutput,
            out UInt32 pfContextAttr,
            out Int64 ptsExpiry
            );

        /// <summary>
        /// Needed when InitializeSecurityContext returns SEC_I_COMPLETE_NEEDED or
        /// SEC_I_COMPLETE_AND_CONTINUE, before the output token is sent.
        /// </summary>
        [DllImport(SecurityDllName, SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern int CompleteAuthToken(
            [In] ref SecurityHandle phContext,
            [In, Out] SecurityBufferDescriptor pToken
            );

        /// <summary>
        /// Releases a context created by InitializeSecurityContext; the credential handle is freed
        /// separately.
        /// </summary>
        [DllImport(SecurityDllName, SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern int DeleteSecurityContext(
            [In] ref SecurityHandle phContext
            );
    }
}

/*
 * Declares Netapi32 imports that read the machine's domain or workgroup join and its Azure AD join
 * record. Domain results come back in buffers freed by NetApiBufferFree, while the Azure record is
 * held by DSREG_JOIN_INFO, a safe handle that frees itself and re-reads the native struct on each
 * property access.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace Api.Services.Frameworks.Directory
{
    internal static class DirectoryPInvoke
    {
        internal const int ErrorSuccess = 0;


        #region Machine

        /// <summary>
        /// The call allocates the domain buffer, so release it with NetApiBufferFree after reading.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int NetGetJoinInformation(string server, out IntPtr domain, out NetJoinStatus status);

        [DllImport("Netapi32.dll")]
        internal static extern int NetApiBufferFree(IntPtr Buffer);


        /// <summary>
        /// Marshalled as a plain integer, so the values must keep the native order starting from
        /// zero.
        /// </summary>
        internal enum NetJoinStatus
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }

        #endregion Machine

        #region Azure

        /// <summary>
        /// ExactSpelling skips the A/W suffix search, and the record comes back as a
        /// DSREG_JOIN_INFO handle.
        /// </summary>
        [DllImport("Netapi32.dll", ExactSpelling = true)]
        public static extern int NetGetAadJoinInformation(
            [Optional, MarshalAs(UnmanagedType.LPWStr)]
            String pcszTenantId,
            out DSREG_JOIN_INFO ppJoinInfo);

        [DllImport("Netapi32.dll", ExactSpelling = true)]
        public static extern void NetFreeAadJoinInformation(IntPtr pJoinInfo);


        internal enum DSREG_JOIN_TYPE
        {
            DSREG_UNKNOWN_JOIN,
            DSREG_DEVICE_JOIN,
            DSREG_WORKPLACE_JOIN
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DSREG_USER_INFO
        {
            public String UserEmail;
            public String UserKeyId;
            public String UserKeyName;
        }


        internal class DSREG_JOIN_INFO : SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>
            /// The marshaller calls this constructor to create the out handle, and true makes the
            /// instance own the pointer. ReleaseHandle then frees it, except when the pointer is
            /// zero or minus one.
            /// </summary>
            public DSREG_JOIN_INFO() : base(true) { }

            protected override bool ReleaseHandle()
            {
                NetFreeAadJoinInformation(handle);

                return true;
            }


            /// <summary>
            /// Copies the whole native struct on every access, so each property below reads
            /// unmanaged memory and needs the handle still open.
            /// </summary>
            private _DSREG_JOIN_INFO Data => (_DSREG_JOIN_INFO)Marshal.PtrToStructure(handle, typeof(_DSREG_JOIN_INFO));


            public DSREG_JOIN_TYPE JoinType => Data.joinType;

            public String DeviceId => Marshal.PtrToStringUni(Data.pszDeviceId);

            public String Idpdomain => Marshal.PtrToStringUni(Data.pszIdpDomain);

            public String TenantId => Marshal.PtrToStringUni(Data.pszTenantId);

            public String JoinUserEmail => Marshal.PtrToStringUni(Data.pszJoinUserEmail);

            public String TentantDisplayName => Marshal.PtrToStringUni(Data.pszTenantDisplayName);

            public String MdmEnrollmentUrl => Marshal.PtrToStringUni(Data.pszMdmEnrollmentUrl);

            public String MdmTermsOfUseUrl => Marshal.PtrToStringUni(Data.pszMdmTermsOfUseUrl);

            public String MdmComplianceUrl => Marshal.PtrToStringUni(Data.pszMdmComplianceUrl);

            public String UserSettingSyncUrl => Marshal.PtrToStringUni(Data.pszUserSettingSyncUrl);

            /// <summary>
            /// Null when the record has no user pointer; otherwise its three Unicode strings are
            /// copied out.
            /// </summary>
            public DSREG_USER_INFO? UserInfo => Data.pUserInfo == IntPtr.Zero ? (DSREG_USER_INFO?)null : (DSREG_USER_INFO)Marshal.PtrToStructure(Data.pUserInfo, typeof(DSREG_USER_INFO));
        }

        /// <summary>
        /// Field order mirrors the native layout read by PtrToStructure, and reordering the fields
        /// would shift every pointer.
        /// </summary>
        internal struct _DSREG_JOIN_INFO
        {
            public DSREG_JOIN_TYPE joinType;
            public IntPtr pJoinCertificate;
            public IntPtr pszDeviceId;
            public IntPtr pszIdpDomain;
            public IntPtr pszTenantId;
            public IntPtr pszJoinUserEmail;
            public IntPtr pszTenantDisplayName;
            public IntPtr pszMdmEnrollmentUrl;
            public IntPtr pszMdmTermsOfUseUrl;
            public IntPtr pszMdmComplianceUrl;
            public IntPtr pszUserSettingSyncUrl;
            public IntPtr pUserInfo;
        }

        #endregion
    }
}

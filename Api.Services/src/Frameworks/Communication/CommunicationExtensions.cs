/*
 * Static helpers for the communication layer that keep no state between calls. They read a
 * customer token file, hash strings and files with SHA-256 into lowercase hex, and pick one IPv4
 * network interface summary. They also pull an extension out of a certificate and name the running
 * Windows version. The OS name comes from ntdll's RtlGetVersion, filled into a marshalled
 * OSVERSIONINFOEXW and passed through an ordered ladder of version and product-type checks.
 */
#region Using Directives

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Api.Services.Entities;

#endregion

namespace Api.Services.Frameworks.Communication
{
    public static class CommunicationExtensions
    {
        #region Internal Enums

        /// <summary>
        /// Values match the byte the native structure reports in wProductType; the checks below
        /// treat anything other than 1 as a server.
        /// </summary>
        internal enum ProductType : byte
        {
            Worksation = 1,
            DomainController = 2,
            Server = 3
        }
        #endregion

        #region Internal Structs
        /// <summary>
        /// Field order, sizes and the 128-character inline string must match the native layout
        /// exactly, because the struct is filled by native code through a reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct OSVERSIONINFOEXW
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public ProductType wProductType;
            public byte wReserved;
        }
        #endregion

        #region Dll Imports

        [DllImport("ntdll.dll", SetLastError = true)]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEXW versionInfo);
        #endregion

        /// <summary>
        /// Reads Customer.Token from the application base directory exactly as stored, including
        /// any surrounding whitespace; a missing file or any other error returns null.
        /// </summary>
        public static string GetCustomerToken()
        {
            try
            {
                return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Customer.Token"));
            }
            catch (FileNotFoundException)
            {
            }
            catch (Exception)
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters of the SHA-256 of the UTF-8 bytes, with
        /// BitConverter's dashes removed; null or empty input returns an empty string without
        /// hashing.
        /// </summary>
        public static string GetAuthorisationHash(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            using (var sha = SHA256.Create())
            {
                var valueBytes = Encoding.UTF8.GetBytes(value);

                return BitConverter.ToString(sha.ComputeHash(valueBytes)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 into the same lowercase hex format; open and read
        /// errors are not caught and reach the caller.
        /// </summary>
        public static string GetFileHash(string path)
        {
            using (var sha = SHA256.Create())
            using (var fileStream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(fileStream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Walks interfaces that are up and their IPv4 non-loopback addresses, keeping one summary.
        /// The kept summary is replaced only by a candidate that fills the first field it lacks
        /// along with every earlier field. For example, if the first address has no gateway, a
        /// later address that has one replaces it. An exception returns whatever was chosen so far,
        /// and with no match the initial empty NicInfo comes back.
        /// </summary>
        public static NicInfo GetNicInfo()
        {
            var filteredInfo = new NicInfo();

            try
            {
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                    if (networkInterface.OperationalStatus == OperationalStatus.Up)
                        foreach (var ip in networkInterface.GetIPProperties().UnicastAddresses)
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip.Address))
                            {
                                // PhysicalAddress joins the bytes as two-digit uppercase hex with
                                // dashes, such as 00-1A-2B-3C-4D-5E; an adapter with no bytes
                                // gives an empty string, never null.
                                var info = new NicInfo
                                {
                                    Ipv4Address = ip.Address.ToString(),
                                    Ipv4Mask = ip.IPv4Mask.ToString(),
                                    PhysicalAddress =
                                        string.Join("-",
                                            networkInterface.GetPhysicalAddress()
                                                .GetAddressBytes()
                                                .Select(z => z.ToString("X2"))
                                                .ToArray()),
                                    PrimaryGateway =
                                        networkInterface.GetIPProperties()
                                            .GatewayAddresses.FirstOrDefault()
                                            ?.Address.ToString()
                                };

                                if (filteredInfo?.Ipv4Address == null)
                                {
                                    if (info.Ipv4Address != null)
                                    {
                                        filteredInfo = info; // Address OK
                                    }
                                }
                                else if (filteredInfo.Ipv4Mask == null)
                                {
                                    if (info.Ipv4Address != null && info.Ipv4Mask != null)
                                    {
                                        filteredInfo = info; // Mask OK
                                    }
                                }
                                else if (filteredInfo.PhysicalAddress == null)
                                {
                                    if (info.Ipv4Address != null && info.Ipv4Mask != null && info.PhysicalAddress != null)
                                    {
                                        filteredInfo = info; // Physical OK
                                    }
                                }
                                else if (filteredInfo.PrimaryGateway == null)
                                {
                                    if (info.Ipv4Address != null && info.Ipv4Mask != null && info.PhysicalAddress != null &&
                                        info.PrimaryGateway != null)
                                    {
                                        filteredInfo = info; // Gateway OK
                                    }
                                }

                                // break leaves only the address loop. Later interfaces are still
                                // walked, but a complete summary matches none of the branches
                                // above, so it is not replaced.
                                if (filteredInfo.Ipv4Address != null && filteredInfo.Ipv4Mask != null &&
                                    filteredInfo.PhysicalAddress != null && filteredInfo.PrimaryGateway != null)
                                    break;
                            }
            }
            catch
            {
            }

            return filteredInfo;
        }

        /// <summary>
        /// Parses certificate from its ASCII bytes and returns the raw data of the first extension
        /// whose dotted OID equals identifier, read as ASCII text; no match or any parse error
        /// returns null.
        /// </summary>
        public static string GetCertificateExtension(string certificate, string identifier)
        {
            try
            {
                var cert = new X509Certificate2(Encoding.ASCII.GetBytes(certificate));

                var enumerator = cert.Extensions.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var extension = enumerator.Current;

                    if (extension.Oid.Value == identifier)
                        return Encoding.ASCII.GetString(extension.RawData);
                }
            }
            catch
            {
            }

            return null;
        }

        public static string GetOperatingSystemVersion(OperatingSystem os)
        {
            return os.Version.ToString();
        }

        /// <summary>
        /// dwOSVersionInfoSize must be set before the call, and a non-zero status is treated as
        /// failure and gives Unknown.
        /// </summary>
        public static string GetOperatingSystemName()
        {
            var os = new OSVERSIONINFOEXW {dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEXW))};
            var result = RtlGetVersion(ref os);

            if (result != 0)
                return "Unknown";

            // Order matters: any non-workstation 10.0 is reported as a server first, so the
            // Windows 11 build test applies to workstations only. For example, a workstation at
            // 10.0 build 22621 gives Windows 11, and build 19045 gives Windows 10. Combinations
            // not listed return Unknown.
            if (os.dwMajorVersion == 10 && os.dwMinorVersion == 0 && os.wProductType != ProductType.Worksation)
                return "Windows Server 2016/2019";

            if (os.dwMajorVersion == 10 && os.dwMinorVersion == 0 && os.dwBuildNumber >= 22000 && os.wProductType == ProductType.Worksation)
                return "Windows 11";

            if (os.dwMajorVersion == 10 && os.dwMinorVersion == 0 && os.wProductType == ProductType.Worksation)
                return "Windows 10";

            if (os.dwMajorVersion == 6 && os.dwMinorVersion == 3 && os.wProductType != ProductType.Worksation)
                return "Windows Server 2012 R2";

            if (os.dwMajorVersion == 6 && os.dwMinorVersion == 3 && os.wProductType == ProductType.Worksation)
                return "Windows 8.1";

            if (os.dwMajorVersion == 6 && os.dwMinorVersion == 2 && os.wProductType == ProductType.Worksation)
                return "Windows 8";

            if (os.dwMajorVersion == 6 && os.dwMinorVersion == 2 && os.wProductType != ProductType.Worksation)
                return "Windows Server 2012";

            if (os.dwMajorVersion == 6 && os.dwMinorVersion == 1 && os.wProductType == ProductType.Worksation)
                return "Windows 7";

            if (os.dwMajorVersion == 6 && os.dwMinorVersion == 1 && os.wProductType != ProductType.Worksation)
                return "Windows Server 2008 R2";

            return "Unknown";
        }
    }
}

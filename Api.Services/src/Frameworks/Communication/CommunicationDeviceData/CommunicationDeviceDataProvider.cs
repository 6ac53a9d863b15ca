/*
 * Collects Windows machine facts through WMI, the registry, a WinRT system identifier and a user32
 * metric, and serves them to CommunicationDevice through ICommunicationDeviceDataProvider. The
 * constructor queries the machine name, the processor and disk identifiers, the network MAC and
 * the BIOS and computer-system strings once. It keeps them in readonly fields, which the matching
 * getters return unchanged. The Windows 10 identifier is fetched on first request and then kept.
 * The other getters run a fresh WMI, registry or system-metric query on every call, and most
 * return an empty string or zero when nothing can be read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using Windows.Storage.Streams;
using Windows.System.Profile;
using Microsoft.Win32;

namespace Api.Services.Frameworks.Communication.CommunicationDeviceData
{
    public class CommunicationDeviceDataProvider : ICommunicationDeviceDataProvider
    {
        private readonly string MachineName;
        private readonly string ProcessorIdentifier;
        private readonly string HardDriveIdentifier;
        private readonly string NetworkCardIdentifier;
        /// <summary>
        /// Stays null until GetWindows10Identifier first succeeds; a fetch that throws leaves it
        /// null, so the next call tries again.
        /// </summary>
        private byte[] Windows10Identifier; //Load on demand //Optimization
        private readonly List<string> BiosInformation;
        private readonly List<string> ComputerInformation;

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// Returns the property of the first WMI instance that can be read, or an empty string.
        /// With extendedProperty set, only instances whose extendedProperty text equals filter (or
        /// True when filter is null) count, so IPEnabled selects adapters reporting True. A null or
        /// unreadable property throws inside the loop, is swallowed, and the next instance is
        /// tried. Only NotImplementedException is absorbed around the query itself.
        /// </summary>
        private static string GetHardwareIdentifier(string path, string property, string extendedProperty = null, string filter = null)
        {
            var result = string.Empty;

            // Mono has no WMI (NotImplementedException): the identifier stays empty.
            try
            {
                var hardwareClass = new ManagementClass(path);
                foreach (var instance in hardwareClass.GetInstances())
                {
                    var hasFilter = false;

                    try
                    {
                        // A missing or null extendedProperty throws here and leaves hasFilter
                        // false, which skips the instance below.
                        hasFilter = extendedProperty != null && instance[extendedProperty].ToString() == (filter ?? "True");
                    }
                    catch
                    {
                    }

                    if (extendedProperty != null && !hasFilter)
                    {
                        continue;
                    }

                    try
                    {
                        result = instance[property].ToString();
                        break;
                    }
                    catch
                    {
                    }
                }
            }
            catch (NotImplementedException)
            {
            }

            return result;
        }

        private static string GetProcessorId()
        {
            // Tries UniqueId, then ProcessorId. Only when both are empty does it use Name, or
            // Manufacturer if Name is also empty, and append MaxClockSpeed. For example, name X
            // and speed 2400 give X2400, while a UniqueId or ProcessorId result carries no clock
            // speed.
            var processorId = GetHardwareIdentifier("Win32_Processor", "UniqueId");
            if (processorId == string.Empty)
            {
                processorId = GetHardwareIdentifier("Win32_Processor", "ProcessorId");
                if (processorId == string.Empty)
                {
                    processorId = GetHardwareIdentifier("Win32_Processor", "Name");
                    if (processorId == string.Empty)
                    {
                        processorId = GetHardwareIdentifier("Win32_Processor", "Manufacturer");
                    }

                    processorId += GetHardwareIdentifier("Win32_Processor", "MaxClockSpeed");
                }
            }

            return processorId;
        }

        /// <summary>
        /// Copies the publisher-scoped system ID buffer into a byte array of the same length;
        /// failures are not caught here and reach the caller.
        /// </summary>
        private static byte[] GetWindows10IdImpl()
        {
            var info = SystemIdentification.GetSystemIdForPublisher();
            var reader = DataReader.FromBuffer(info.Id);
            var bytes = new byte[info.Id.Length];
            reader.ReadBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Collects the second entry of each BIOS object's BIOSVersion array, when it has at least
        /// two, plus its Version string. An object that throws adds nothing, and the others are
        /// still read.
        /// </summary>
        public List<string> GetBiosInformationImpl()
        {
            var result = new List<string>();

            // Mono has no WMI (NotImplementedException): the list stays empty.
            try
            {
                var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS");

                foreach (var managementObject in searcher.Get())
                {
                    try
                    {
                        var biosVersions = managementObject["BIOSVersion"] as string[];

                        if (biosVersions != null && biosVersions.Length > 1)
                        {
                            result.Add(biosVersions[1]);
                        }

                        var version = managementObject["Version"] as string;

                        if (version != null)
                        {
                            result.Add(version);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (NotImplementedException)
            {
            }

            return result;
        }

        public List<string> GetComputerInformationImpl()
        {
            var result = new List<string>();

            // Mono has no WMI (NotImplementedException): the list stays empty.
            try
            {
                using (var searcher = new ManagementObjectSearcher(new SelectQuery("Select * from Win32_ComputerSystem")))
                {
                    foreach (ManagementObject managementObject in searcher.Get())
                    {
                        // Get() loads this object's properties before Manufacturer and Model are
                        // read; a missing property adds a null entry to the list.
                        managementObject.Get();
                        try
                        {
                            result.Add(managementObject["Manufacturer"] as string);
                            result.Add(managementObject["Model"] as string);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (NotImplementedException)
            {
            }

            return result;
        }

        /// <summary>
        /// Every WMI lookup runs here once per instance, so construction costs several queries. The
        /// static provider in CommunicationDevice pays that cost when that class is first used.
        /// </summary>
        public CommunicationDeviceDataProvider()
        {
            MachineName = System.Environment.MachineName;
            ProcessorIdentifier = GetProcessorId();
            // Four properties of the disk whose DeviceID is \\.\PHYSICALDRIVE0 are concatenated;
            // any that cannot be read contributes an empty string.
            HardDriveIdentifier =
                                  GetHardwareIdentifier("Win32_DiskDrive", "Model", "DeviceID", @"\\.\PHYSICALDRIVE0")
                                  + GetHardwareIdentifier("Win32_DiskDrive", "Manufacturer", "DeviceID", @"\\.\PHYSICALDRIVE0")
                                  + GetHardwareIdentifier("Win32_DiskDrive", "Signature", "DeviceID", @"\\.\PHYSICALDRIVE0")
                                  + GetHardwareIdentifier("Win32_DiskDrive", "TotalHeads", "DeviceID", @"\\.\PHYSICALDRIVE0");

            // MAC address of the first adapter whose IPEnabled reads True.
            NetworkCardIdentifier = GetHardwareIdentifier("Win32_NetworkAdapterConfiguration", "MACAddress", "IPEnabled");
            BiosInformation = GetBiosInformationImpl();
            ComputerInformation = GetComputerInformationImpl();
        }

        public IList<string> GetBiosInformation()
        {
            return BiosInformation;
        }

        public IList<string> GetComputerInformation()
        {
            return ComputerInformation;
        }


        public string GetHardDriveIdentifier()
        {
            return HardDriveIdentifier;
        }

        public string GetMachineName()
        {
            return MachineName;
        }

        public string GetNetworkMac()
        {
            return NetworkCardIdentifier;
        }

        public string GetProcessorIdentifier()
        {
            return ProcessorIdentifier;
        }

        public byte[] GetWindows10Identifier()
        {
            if (Windows10Identifier == null)
            {
                Windows10Identifier = GetWindows10IdImpl();
            }

            return Windows10Identifier;
        }

        /// <summary>
        /// Enumerates the services again on each call and stops at the first name that satisfies
        /// predicate. Only NotImplementedException is absorbed; other errors from listing services
        /// reach the caller.
        /// </summary>
        public bool ServiceMatcher(Func<string, bool> predicate)
        {
            // Mono cannot list services (NotImplementedException): none matches.
            try
            {
                foreach(var service in ServiceController.GetServices())
                {
                    if (predicate(service.ServiceName))
                        return true;
                }
            }
            catch (NotImplementedException)
            {
            }

            return false;
        }

        /// <summary>
        /// Name of the first processor instance; empty when there is none, when the value is not a
        /// string, or on any error.
        /// </summary>
        public string GetProcessorInfo()
        {
            try
            {
                using (var result = new ManagementClass("win32_processor"))
                {
                    var search = result.GetInstances().GetEnumerator();
                    if (search.MoveNext())
                    {
                        return search.Current.Properties["Name"].Value as string ?? string.Empty;
                    }
                }
            }
            catch
            {
                return string.Empty;
            }

            return string.Empty;
        }

        public ulong GetInstalledRam()
        {
            try
            {
                using (var result = new ManagementClass("Win32_OperatingSystem"))
                {
                    var search = result.GetInstances().GetEnumerator();
                    if (search.MoveNext())
                    {
                        // TotalVisibleMemorySize is in kilobytes of 1024 bytes. For example,
                        // 8,000,000 gives 8,192,000,000.
                        return (ulong)search.Current.Properties["TotalVisibleMemorySize"].Value * 1024;
                    }
                }
            }
            catch
            {
                return 0;
            }

            return 0;
        }

        /// <summary>
        /// SerialNumber of the first operating-system instance, with the same empty-string
        /// fallbacks.
        /// </summary>
        public string GetWindowsProductId()
        {
            try
            {
                using (var result = new ManagementClass("Win32_OperatingSystem"))
                {
                    var search = result.GetInstances().GetEnumerator();
                    if (search.MoveNext())
                    {
                        return search.Current.Properties["SerialNumber"].Value as string ?? string.Empty;
                    }
                }
            }
            catch
            {
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Caption of the first operating-system instance, empty when absent or on any error.
        /// </summary>
        public string GetWindowsEdition()
        {
            try
            {
                using (var result = new ManagementClass("Win32_OperatingSystem"))
                {
                    var search = result.GetInstances().GetEnumerator();
                    if (search.MoveNext())
                    {
                        return search.Current.Properties["Caption"].Value as string ?? string.Empty;
                    }
                }
            }
            catch
            {
                return string.Empty;
            }

            return string.Empty;
        }

        public string GetWindowsInstallDate()
        {
            try
            {
                using (var result = new ManagementClass("Win32_OperatingSystem"))
                {
                    var search = result.GetInstances().GetEnumerator();

                    if (search.MoveNext())
                    {
                        var rawInstallDate = search.Current.Properties["InstallDate"].Value as string;
                        // The converter gives local time; it is turned to UTC and written as
                        // yyyy-MM-ddTHH:mm:ssZ. A null or malformed value throws and yields an
                        // empty string.
                        return ManagementDateTimeConverter.ToDateTime(rawInstallDate).ToUniversalTime().ToString("s") + "Z";
                    }
                }
            }
            catch
            {
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Unlike the sibling getters, a missing or non-string Model returns null rather than an
        /// empty string; errors and an empty result set still give an empty string.
        /// </summary>
        public string GetWindowsSystemModel()
        {
            try
            {
                using (var result = new ManagementClass("Win32_ComputerSystem"))
                {
                    var search = result.GetInstances().GetEnumerator();

                    if (search.MoveNext())
                    {
                        return search.Current.Properties["Model"].Value as string;
                    }
                }
            }
            catch
            {
                return string.Empty;
            }

            return string.Empty;
        }

        public bool GetPenTouchStatus()
        {
            // SM_DIGITIZER (94) flags the pen and touch digitizers; any flag counts as support.
            return GetSystemMetrics(94) > 0;
        }

        /// <summary>
        /// Combines the Environment.OSVersion major, minor and build with the UBR registry value as
        /// revision. For example, 10, 0, 19045 with UBR 3803 give 10.0.19045.3803. If the key or
        /// value cannot be read as an int, the revision stays 0.
        /// </summary>
        public string GetWindowsBuild()
        {
            int revision = 0;

            try
            {
                const string currentVersionKey = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
                using (var key = Registry.LocalMachine.OpenSubKey(currentVersionKey))
                {
                    revision = (int) key.GetValue("UBR");
                }
            }
            catch
            {
                // Ignore
            }

            var version = new Version(System.Environment.OSVersion.Version.Major,
                System.Environment.OSVersion.Version.Minor,
                System.Environment.OSVersion.Version.Build,
                revision);
            return version.ToString();
        }

        public string GetWindowsVersion()
        {
            var releaseId = "";
            try
            {
                const string currentVersionKey = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
                using (var key = Registry.LocalMachine.OpenSubKey(currentVersionKey))
                {
                    // A key that cannot be opened throws inside the try and leaves the empty
                    // string; an open key without ReleaseId makes GetValue return null, so the
                    // method returns null.
                    releaseId = (string) key.GetValue("ReleaseId");
                }
            }
            catch
            {
                // Ignore
            }

            return releaseId;
        }
    }
}

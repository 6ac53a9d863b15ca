/*
 * Computes and caches a device identifier from hardware data supplied by a replaceable
 * ICommunicationDeviceDataProvider, and passes other machine facts straight through from that
 * provider. Identifier builds the value once. It prefers the hex form of the provider's Windows 10
 * identifier. When that call throws, it falls back to a SHA-256 hash of the processor and
 * hard-drive identifiers. On a machine detected as virtual it also appends a compacted network
 * MAC. The result lives in a field guarded by a reader-writer lock, and FreshIdentifer clears that
 * field to force a rebuild.
 */
#region Using Directives

using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Api.Services.Frameworks.Communication.CommunicationDeviceData;
using NServiceBus.Logging;

#endregion

namespace Api.Services.Frameworks.Communication
{
    public static class CommunicationDevice
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(CommunicationDevice));
        /// <summary>
        /// Guards only the reads and writes of _deviceIdentifier; the computation inside Identifier
        /// runs outside the lock.
        /// </summary>
        private static readonly ReaderWriterLockSlim _deviceIdSync = new ReaderWriterLockSlim();
        private static string _deviceIdentifier;

        /// <summary>
        /// Built by the static initializer, so the default provider's hardware queries run when the
        /// class is first touched, including by a call to OverWriteDataProvider itself.
        /// </summary>
        private static ICommunicationDeviceDataProvider _provider = new CommunicationDeviceDataProvider();
        /// <summary>
        /// Swapping the provider does not clear a cached identifier, so Identifier keeps returning
        /// the old value until FreshIdentifer is read.
        /// </summary>
        public static void OverWriteDataProvider(ICommunicationDeviceDataProvider provider)
        {
            _provider = provider;
        }

        public static string Identifier
        {
            get
            {
                if (string.IsNullOrEmpty(DeviceIdentifier))
                {
                    Log.Info("GetDeviceIdentifier - Calculating the identifier.");

                    // Evaluated before the identifier so the MAC suffix can be decided below; the
                    // three checks short-circuit left to right.
                    var virtualMachine = IsVmByBiosName() || IsVmByComputerName() || IsVmByServices();

                    string result = null;

                    try
                    {
                        // Any exception here, including a null array reaching GetHex, sends
                        // control to the catch and its processor-plus-disk hash.
                        result = GetHex(_provider.GetWindows10Identifier());
                        Log.Info("GetDeviceIdentifier - Used GetWindows10Identifier");
                    }
                    catch
                    {
                        // The two strings are joined before hashing, so an empty piece from a
                        // failed lookup simply shortens the input.
                        result = GetHash(ProcessorIdentifier + HardDriveIdentifier);
                        Log.Info("GetDeviceIdentifier - Used PID+HID");
                    }

                    // Only a detected VM with a non-empty MAC gets the suffix; for example,
                    // AA:BB:CC:DD:EE:FF turns the result into result-AABB-CCDD-EEFF.
                    if (virtualMachine && !string.IsNullOrEmpty(NetworkCardMac))
                    {
                        result = result + "-" + GetMacHash(NetworkCardMac);
                        Log.Info("GetDeviceIdentifier - Included MAC");
                    }

                    DeviceIdentifier = result;

                    Log.Info($"GetDeviceIdentifier - The resulting identifier is: {DeviceIdentifier}");
                }

                return DeviceIdentifier;
            }
        }

        public static string FreshIdentifer
        {
            get
            {
                // Clearing first makes Identifier recompute from the provider's values, but the
                // default provider gathered most of them in its constructor and does not query
                // them again.
                DeviceIdentifier = null;
                return Identifier;
            }
        }

        public static string Name => _provider.GetMachineName();

        private static string DeviceIdentifier
        {
            get
            {
                _deviceIdSync.EnterReadLock();
                try
                {
                    return _deviceIdentifier;
                }
                finally
                {
                    _deviceIdSync.ExitReadLock();
                }
            }
            set
            {
                _deviceIdSync.EnterWriteLock();
                try
                {
                    _deviceIdentifier = value;
                }
                finally
                {
                    _deviceIdSync.ExitWriteLock();
                }
            }
        }

        private static string ProcessorIdentifier => _provider.GetProcessorIdentifier();

        public static string ProcessorInfo => _provider.GetProcessorInfo();
        public static ulong InstalledRam => _provider.GetInstalledRam();
        public static string WindowsProductId => _provider.GetWindowsProductId();
        public static string WindowsEdition => _provider.GetWindowsEdition();
        public static string WindowsInstallDate => _provider.GetWindowsInstallDate();
        public static bool PenTouchStatus => _provider.GetPenTouchStatus();

        public static string WindowsBuild => _provider.GetWindowsBuild();

        public static string WindowsVersion => _provider.GetWindowsVersion();
        public static string WindowsSystemModel => _provider.GetWindowsSystemModel();

        private static string HardDriveIdentifier => _provider.GetHardDriveIdentifier();

        private static string NetworkCardMac => _provider.GetNetworkMac();

        /// <summary>
        /// ASCII encoding turns each non-ASCII character into '?' before hashing; the 32-byte
        /// digest becomes 64 hex characters in 16 dash-separated groups of four.
        /// </summary>
        private static string GetHash(string value)
        {
            var sha256 = new SHA256CryptoServiceProvider();

            var valueByte = new ASCIIEncoding().GetBytes(value);

            return GetHex(sha256.ComputeHash(valueByte));
        }

        /// <summary>
        /// Keeps every odd-numbered colon and turns every even one into a dash, then drops the
        /// colons: AA:BB:CC:DD:EE:FF becomes AA:BB-CC:DD-EE:FF, then AABB-CCDD-EEFF.
        /// </summary>
        private static string GetMacHash(string czMac)
        {
            var mac = czMac.ToCharArray();

            var keepColon = true;

            for (var i = 0; i < mac.Length; i++)
            {
                if (mac[i] != ':') continue;

                if (!keepColon)
                    mac[i] = '-';

                keepColon = !keepColon;
            }

            return new string(mac).Replace(":", "");
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits, high nibble first, with a dash after every
        /// second byte except the last: bytes 3A F0 12 give 3AF0-12. An empty buffer gives an empty
        /// string.
        /// </summary>
        private static string GetHex(byte[] buffer)
        {
            var result = string.Empty;
            for (var i = 0; i < buffer.Length; i++)
            {
                var b = buffer[i];
                var low = (b & 0x0F);
                var high = ((b >> 4) & 0x0F);

                if (high > 9)
                    result += ((char)(high - 10 + 'A')).ToString();
                else
                    result += high;

                if (low > 9)
                    result += ((char)(low - 10 + 'A')).ToString();
                else
                    result += low;

                // (i + 1) counts the bytes written so far, so a dash follows bytes 2, 4, 6 and so
                // on, but never ends the string.
                if ((i + 1) != buffer.Length && (i + 1) % 2 == 0)
                    result += "-";
            }

            return result;
        }

        /// <summary>
        /// VMware must match case exactly, while virtualmachine ignores case and spaces, so Virtual
        /// Machine also matches.
        /// </summary>
        private static bool IsVmByComputerName()
        {
            return
                _provider.GetComputerInformation()
                    .Any(
                        c =>
                            c.Contains("VMware") ||
                            c.ToLower().Replace(" ", "").Contains("virtualmachine"));
        }

        private static bool IsVmByBiosName()
        {
            return
                _provider.GetBiosInformation()
                    .Any(
                        c =>
                            c.StartsWith("VMW") || c.StartsWith("VRTUAL") || c.StartsWith("Xen") ||
                            c.StartsWith("AMAZON"));
        }

        private static bool IsVmByServices()
        {
            return _provider.ServiceMatcher(name => name == "VMTools" || name.Contains("VMware"));
        }

        /// <summary>
        /// Runs the same three checks as Identifier without reading or changing the cached value.
        /// </summary>
        public static bool DetectVirtualMachine()
        {
            return IsVmByBiosName() || IsVmByComputerName() || IsVmByServices();
        }
    }
}

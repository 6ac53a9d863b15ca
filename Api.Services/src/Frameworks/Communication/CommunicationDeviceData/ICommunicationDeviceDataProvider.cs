/*
 * Declares queries for host hardware and Windows details, returned as strings, string lists,
 * bytes, flags or a RAM size.
 */
using System.Collections.Generic;

namespace Api.Services.Frameworks.Communication.CommunicationDeviceData
{
    public interface ICommunicationDeviceDataProvider
    {
        string GetProcessorIdentifier();
        string GetHardDriveIdentifier();
        string GetNetworkMac();
        /// <summary>
        /// The only identifier returned as raw bytes rather than text.
        /// </summary>
        byte[] GetWindows10Identifier();
        string GetMachineName();
        IList<string> GetBiosInformation();
        IList<string> GetComputerInformation();
        /// <summary>
        /// Takes a caller's string predicate and returns just a yes or no.
        /// </summary>
        bool ServiceMatcher(System.Func<string, bool> predicate);
        string GetProcessorInfo();
        ulong GetInstalledRam();
        string GetWindowsProductId();
        string GetWindowsEdition();
        string GetWindowsInstallDate();
        string GetWindowsSystemModel();
        bool GetPenTouchStatus();
        string GetWindowsBuild();
        string GetWindowsVersion();
    }
}

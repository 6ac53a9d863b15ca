/*
 * Contract for the relay, which holds a RelayData and takes updates for settings, certificates,
 * bypass lists, regions, server addresses, protection, customer validity, principal identities and
 * network conditions. DoPoll returns a Task for asynchronous polling.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dns.Services.Entities;

namespace Dns.Services.Interfaces
{
    public interface IProvideRelay
    {
        RelayData Data { get; set; }
        void Initialise();
        void Start();
        void UpdateSettings(bool enableUserAuthorisation, DirectIpModeEnum directIpMode, bool allowInternalIps);
        /// <summary>
        /// Overload taking only the direct-IP mode, beside the form that also takes the two flags
        /// stored in SettingsInfo.
        /// </summary>
        void UpdateSettings(DirectIpModeEnum directIpMode);
        void UpdateCertificate(string certificate, string intermediate, string privateKey, List<string> authority);
        void UpdateBypasses(IList<string> domainBypasses, IList<string> ipBypasses, IList<string> evraniaIps);
        void UpdateRegionBypasses(IList<string> regions);
        void UpdateAddresses(IList<AddressData> servers);
        void UpdateProtection(bool enabled);
        void UpdateContext(bool isCustomerValid);
        void UpdatePrincipal(IList<DispositionInfo> disposition, IList<IdentityData> identities);
        void UpdateNetworkInfo(bool isCaptive, bool isIpv6);
        void UpdateNetworkStatus(NetworkStates state);
        void UpdateDiagnosticsLogs();
        Task DoPoll();
    }
}

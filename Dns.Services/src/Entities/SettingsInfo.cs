/*
 * Carries three relay settings as a data contract: user authorisation, direct-IP mode and whether
 * internal IPs are allowed. The constructor sets all three, matching the three-argument
 * IProvideRelay.UpdateSettings.
 */
using System.Runtime.Serialization;

namespace Dns.Services.Entities
{
    [DataContract]
    public class SettingsInfo
    {
        public SettingsInfo(bool enableUserAuthorisation, DirectIpModeEnum directIpMode, bool allowInternalIps)
        {
            EnableUserAuthorisation = enableUserAuthorisation;
            DirectIpMode = directIpMode;
            AllowInternalIps = allowInternalIps;
        }

        [DataMember] public bool EnableUserAuthorisation { get; set; }
        

        [DataMember] public DirectIpModeEnum DirectIpMode { get; set; }

        [DataMember] public bool AllowInternalIps { get; set; }

    }
}

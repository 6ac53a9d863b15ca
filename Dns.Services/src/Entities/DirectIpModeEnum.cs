/*
 * Direct-IP handling mode (disabled, enabled, monitored), declared as a data contract type.
 */
using System.Runtime.Serialization;

namespace Dns.Services.Entities
{
    [DataContract]
    public enum DirectIpModeEnum
    {
        Disabled,
        Enabled,
        Monitored
    }
}

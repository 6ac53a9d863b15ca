using Api.Messages.Events;
using Infrastructure.Services.Entities;
using System.Runtime.Serialization;

namespace Api.Messages.Events
{
    /// <summary>
    /// Both values are enums, so a missing member deserialises as each enum's zero value.
    /// </summary>
    [DataContract]
    public class LocalOverrideSettings
    {
        /// <summary>
        /// Skipped on deserialisation; members are filled straight from the payload.
        /// </summary>
        public LocalOverrideSettings(DirectIpModeEnum directIpMode, DirectIpOverrideEnum directIpOverride)
        {
            DirectIpMode = directIpMode;
            DirectIpOverride = directIpOverride;
        }

        /// <summary>
        /// The direct ip connection mode
        /// </summary>
        [DataMember]
        public DirectIpModeEnum DirectIpMode { get; set; }

        /// <summary>
        /// The direct ip override setting
        /// </summary>
        [DataMember]
        public DirectIpOverrideEnum DirectIpOverride { get; set; }
    }


}

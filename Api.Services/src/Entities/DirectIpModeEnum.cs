using System.Runtime.Serialization;

namespace Api.Services.Entities
{
    /// <summary>
    /// Status used for the DirectTcp functionality
    /// </summary>
    [DataContract]
    public enum DirectIpModeEnum
    {
        /// <summary>
        /// was disabled
        /// </summary>
        Disabled = 0,

        /// <summary>
        /// was enbaled
        /// </summary>
        Enabled,

        /// <summary>
        /// is being forced to or had an agent update
        /// </summary>
        Monitored
    }
}

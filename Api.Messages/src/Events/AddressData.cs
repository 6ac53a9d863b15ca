using System.Runtime.Serialization;

namespace Api.Messages.Events
{
    /// <summary>
    /// Entries carry no order of their own; callers choose among them by Priority.
    /// </summary>
    [DataContract]
    public class AddressData
    {
        /// <summary>
        /// Address data for a given Gateway
        /// </summary>
        [DataMember]
        public string Ip { get; set; }

        /// <summary>
        /// Hostname for a given Gateway
        /// Useful for snowball and checking / validating that no mitm
        /// can be pulled off by providing ips or gateway information
        /// and the agent is talking to an endpoint in the cloud that
        /// is not one of the valid gateways
        /// </summary>
        [DataMember]
        public string Host { get; set; }

        /// <summary>
        /// Priority of a given gateway
        /// Lower numbers are preferre
        /// </summary>
        [DataMember]
        public int Priority { get; set; }
    }
}

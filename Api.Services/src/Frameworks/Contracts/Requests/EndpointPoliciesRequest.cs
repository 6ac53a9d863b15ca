using System.Runtime.Serialization;

namespace Api.Services.Frameworks.Contracts.Requests
{
    /// <summary>
    /// Represents a device policies request.
    /// </summary>
    [DataContract]
    public sealed class EndpointPoliciesRequest
    {
        /// <summary>
        /// Backing field for GetBypass; the serializer writes it under the wire name "bypass", so
        /// it defaults to false when unset.
        /// </summary>
        private bool _getBypass;

        /// <summary>
        /// Gets or sets a value indicating whether bypass meta data should be
        /// returned.
        /// </summary>
        [DataMember(Name = "bypass")]
        public bool GetBypass
        {
            get { return _getBypass; }
            set { _getBypass = value; }
        }
    }
}

using System.Runtime.Serialization;

namespace Api.Services.Entities
{
    /// <summary>
    /// Enumeration representing the context validation states.
    /// </summary>
    [DataContract]
    public enum ContextStates
    {
        /// <summary>State is unconfirmed.</summary>
        Unconfirmed = 0,

        /// <summary>State is valid.</summary>
        Valid,

        /// <summary>State is invalid.</summary>
        Invalid
    }
}

using System.Runtime.Serialization;

namespace Api.Services.Entities
{
    /// <summary>
    /// Enumeration representing the protection states.
    /// </summary>
    [DataContract]
    public enum ProtectionStates
    {
        /// <summary>State is protected.</summary>
        Protected = 0,

        /// <summary>State is unprotected.</summary>
        Unprotected,

        /// <summary>State is disabled.</summary>
        Disabled,

        /// <summary>State is initialising.</summary>
        Initializing,

        None
    }

    /// <summary>
    /// These lowercase names may be matched by name when results are reported, so renaming them can
    /// change the output.
    /// </summary>
    public enum RemediationResultState
    {
        success,
        notfound,
        failed
    }
}

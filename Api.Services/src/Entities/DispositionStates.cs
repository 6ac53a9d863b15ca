namespace Api.Services.Entities
{
    /// <summary>
    /// Enumeration representing the state of a user disposition.
    /// </summary>
    public enum DispositionStates
    {
        /// <summary>Issued to the current (anonymous) session.</summary>
        Anonymous,

        /// <summary>Issued to an email address.</summary>
        Explicit,

        /// <summary>Issued to an email address implicitly resolved.</summary>
        ImplicitResolved,

        /// <summary>Issued to an email address implicitly but not resolved to a user.</summary>
        ImplicitNotFound,

        /// <summary>Issued to current session but has been localised.</summary>
        Local,

        /// <summary>Issued to multiple users.</summary>
        Multiple,

        /// <summary>Nothing</summary>
        None
    }
}

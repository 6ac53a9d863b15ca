namespace Api.Services.Entities
{
    /// <summary>
    /// Enumeration representing the resolution state of a disposition.
    /// </summary>
    public enum ResolutionStates
    {
        /// <summary>Resolved.</summary>
        Resolved = 0,

        /// <summary>NotFound.</summary>
        NotFound
    }
}

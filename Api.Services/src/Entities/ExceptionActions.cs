namespace Api.Services.Entities
{
    /// <summary>
    /// Enumeration representing the exception log action(s) taken.
    /// </summary>
    public enum ExceptionActions
    {
        /// <summary>Invalidate connections</summary>
        Invalidate = 0,

        /// <summary>Renew connection</summary>
        Renew
    }
}

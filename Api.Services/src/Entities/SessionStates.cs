namespace Api.Services.Entities
{
    /// <summary>
    /// Enumeration representing the states of a session when first detected.
    /// </summary>
    public enum SessionStates
    {
        /// <summary>
        /// The order follows the Windows terminal session connect states, so the numeric values
        /// have to stay in this order.
        /// </summary>
        Active,

        Connected,

        ConnectQuery,

        Shadow,

        Disconnected,

        Idle,

        Listen,

        Reset,

        Down,

        Init,

        Default
    }
}

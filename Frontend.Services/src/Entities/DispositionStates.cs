namespace Frontend.Services.Entities
{
    /// <summary>
    /// How the user of this session is known, in the order of Api.Messages.Events.DispositionTypes.
    /// </summary>
    public enum DispositionStates
    {
        Anonymous,
        Explicit,
        ImplicitResolved,
        ImplicitNotFound,
        Local,
        Multiple,
        None
    }
}

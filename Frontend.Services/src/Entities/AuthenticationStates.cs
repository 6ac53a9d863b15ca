namespace Frontend.Services.Entities
{
    /// <summary>
    /// Whether the user signed in (User) or is only assumed; None, the default, before any principal arrives.
    /// </summary>
    public enum AuthenticationStates
    {
        None,
        User,
        Assumed
    }
}

namespace Frontend.Services.Entities
{
    /// <summary>
    /// The sign-in methods, valued as Api.Messages.Entities.LoginMethods, which the handler casts from.
    /// </summary>
    public enum LoginMethods
    {
        None = -1,
        BasicCloud,
        BasicAd,
        Integrated,
        SingleSignOn
    }
}

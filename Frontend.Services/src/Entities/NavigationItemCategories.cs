namespace Frontend.Services.Entities
{
    /// <summary>
    /// The pages a navigation item leads to.
    /// </summary>
    public enum NavigationItemCategories
    {
        Authentication,
        Protection,
        ProtectionUser,
        ProtectionMenu,
        Support,
        About,
        BasicDiagnostics,
        AdvancedDiagnostics
    }
}

namespace Frontend.Services.Frameworks.Data
{
    /// <summary>
    /// Marks a type that can be the page shown in the tray popup (primary or secondary); the views pick its template by type.
    /// </summary>
    public interface IActiveData
    {
    }
}

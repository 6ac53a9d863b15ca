namespace Frontend.Services.Frameworks.Data
{
    /// <summary>
    /// Marks a type that can be the diagnostics page shown; the views pick its template by type.
    /// </summary>
    public interface IActiveDiagnosticsData
    {
    }
}

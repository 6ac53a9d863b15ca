namespace Frontend.Services.Entities
{
    /// <summary>
    /// The advanced diagnostics page: every profile of every endpoint.
    /// </summary>
    public class DiagnosticsAdvancedData : DiagnosticsDataBase
    {
    }
}

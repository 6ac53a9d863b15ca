namespace Frontend.Services.Entities
{
    /// <summary>
    /// The basic diagnostics page: the known rows, filled from the endpoints' profiles.
    /// </summary>
    public class DiagnosticsBasicData : DiagnosticsDataBase
    {
    }
}

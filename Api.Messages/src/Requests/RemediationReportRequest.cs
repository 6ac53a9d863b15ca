using Api.Messages.Entities;

namespace Api.Messages.Requests
{
    /// <summary>
    /// Request contract reporting a machine name with per-user remediation results.
    /// </summary>
    public interface RemediationReportRequest
    {
        string MachineName { get; set; }
        RemediationUserResultData[] UserResults { get; set; }
    }
}

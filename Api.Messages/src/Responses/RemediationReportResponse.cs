using System.Collections.Generic;
using Api.Messages.Entities;

namespace Api.Messages.Responses
{
    /// <summary>
    /// Response contract returning a list of per-user remediation results.
    /// </summary>
    public interface RemediationReportResponse
    {
        List<RemediationUserResultData> Results { get; set; }
    }
}

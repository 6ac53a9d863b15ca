/*
 * Reply to DiagnosticsRequest: one entry per endpoint, ordered by endpoint name.
 */
using System.Collections.Generic;
using Diagnostics.Messages.Entities;

namespace Diagnostics.Messages.Responses
{
    public interface DiagnosticsResponse
    {
        List<DiagnosticsInfo> Diagnostics { get; set; }
    }
}

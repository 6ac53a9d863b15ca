/*
 * Declares asynchronous diagnostics. Profiling records one named value or a set of named
 * properties. Tracing records a name, optionally with an exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Infrastructure.Services.Interfaces
{
    public interface IProvideDiagnostics
    {
        Task ProfileAsync(string name, object value);

        Task ProfileAsync(Dictionary<string, object> properties);

        Task TraceAsync(string name);

        Task TraceAsync(string name, Exception exception);
    }
}

using System.Collections.Concurrent;
using Infrastructure.Messages.Actions;

namespace Diagnostics.Services.Entities
{
    /// <summary>
    /// The latest profile values and the latest trace of each name, per endpoint.
    /// </summary>
    public class DiagnosticsData
    {
        public ConcurrentDictionary<string, ConcurrentDictionary<string, ProfileInfo>> Profiles { get; } = new ConcurrentDictionary<string, ConcurrentDictionary<string, ProfileInfo>>();

        public ConcurrentDictionary<string, ConcurrentDictionary<string, ProfileInfo>> Traces { get; } = new ConcurrentDictionary<string, ConcurrentDictionary<string, ProfileInfo>>();
    }
}

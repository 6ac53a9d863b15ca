using System.Collections.Generic;

namespace Api.Messages.Events
{
    /// <summary>
    /// Wraps a list of region strings, keeping the constructor's list reference as given, null
    /// included.
    /// </summary>
    public class DiscoveryInfo
    {
        public DiscoveryInfo(List<string> regions)
        {
            Regions = regions;
        }

        public List<string> Regions { get; set; }
    }
}

using System.Collections.Generic;
using Infrastructure.Messages.Actions;

namespace Diagnostics.Messages.Entities
{
    /// <summary>
    /// The latest profiles that one endpoint saved.
    /// </summary>
    public class DiagnosticsInfo
    {
        public string Endpoint { get; set; }

        public List<ProfileInfo> Profiles { get; set; }
    }
}

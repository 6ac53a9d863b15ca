/*
 * A plain mutable record of the latest connectivity check, holding its flags and last run time
 * with no logic of its own.
 */
using System;

namespace Dns.Services.Entities
{
    /// <summary>The last connectivity check of this machine.</summary>
    public class ConnectivityData
    {
        public bool IsOffline { get; set; }
        public bool IsCaptiveNetwork { get; set; }
        public bool IsIPv6 { get; set; }
        public bool IsRunning { get; set; }
        public DateTime LastRun { get; set; }
    }
}

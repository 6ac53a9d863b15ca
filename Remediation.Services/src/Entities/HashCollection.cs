using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using NServiceBus.Logging;

namespace Remediation.Services.Entities
{
    /// <summary>
    /// The hashes to look for, keyed by the hash in upper-case hex (as the scan writes a file's
    /// SHA-256); one hash may stand for several incidents.
    /// </summary>
    [DataContract]
    public class HashCollection
    {
        public HashCollection(ILog log)
        {
            Log = log;
        }

        private ILog Log { get; set; }

        [DataMember]
        public Dictionary<string, List<HashInfo>> Hashes { get; set; } = new Dictionary<string, List<HashInfo>>();

        public void Add(HashInfo hash)
        {
            var key = hash.Hash.ToUpperInvariant();
            if (!Hashes.TryGetValue(key, out var infos))
                Hashes[key] = infos = new List<HashInfo>();
            infos.Add(hash);
        }

        public void Append(HashCollection other)
        {
            foreach (var hash in other.Hashes.Values.SelectMany(h => h))
                Add(hash);
        }

        /// <summary>The incidents of this hash, or null.</summary>
        public List<HashInfo> TryGetValue(string hexHash)
        {
            return Hashes.TryGetValue(hexHash.ToUpperInvariant(), out var infos) ? infos : null;
        }

        /// <summary>Drops the hashes whose incident has expired; gives how many were dropped.</summary>
        public int RemoveExpiredEntries()
        {
            var now = DateTime.UtcNow;
            var removed = 0;
            foreach (var key in Hashes.Keys.ToList())
            {
                removed += Hashes[key].RemoveAll(h => h.Expired <= now);
                if (Hashes[key].Count == 0)
                    Hashes.Remove(key);
            }

            if (removed > 0)
                Log?.Debug($"RemoveExpiredEntries - {removed} expired hashes removed.");
            return removed;
        }
    }

    [DataContract]
    public class HashInfo
    {
        [DataMember]
        public string HashType { get; set; }

        [DataMember]
        public string Hash { get; set; }

        [DataMember]
        public ulong FileSize { get; set; }

        [DataMember]
        public DateTime Expired { get; set; }

        [DataMember]
        public string IncidentId { get; set; }
    }
}

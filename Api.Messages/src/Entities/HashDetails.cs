/*
 * Holds one file hash record and turns its creation and expiry text into DateTime values when
 * built.
 */
using System;
using System.Globalization;

namespace Api.Messages.Entities
{
    public class HashDetails
    {
        public HashDetails(string hashType, string hash, ulong fileSize, string created, string expired, string incidentId)
        {
            // ParseExact throws FormatException unless the text matches the pattern exactly; K
            // accepts a trailing Z, a numeric offset or nothing, and a failure here stops
            // construction before any other field is set.
            Created = DateTime.ParseExact(created, "yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture);
            Expired = DateTime.ParseExact(expired, "yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture);

            HashType = hashType;
            Hash = hash;
            FileSize = fileSize;
            IncidentId = incidentId;
        }

        public string HashType { get; set; }

        public string Hash { get; set; }

        public ulong FileSize { get; set; }

        public DateTime Created { get; set; }

        public DateTime Expired { get; set; }

        public string IncidentId { get; set; }

        public override string ToString()
        {
            // Joins type and hash with a colon, so type SHA256 and hash ab12 give SHA256:ab12.
            return HashType + ":" + Hash;
        }
    }
}

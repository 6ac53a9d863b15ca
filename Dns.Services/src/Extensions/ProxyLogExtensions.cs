/*
 * Both public methods share Parse and differ only in the prefix they add, so one line yields
 * Dns.Profile.Message.* or Dns.Profile.Connection.* keys; the values stay strings, stored as
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dns.Services.Extensions
{
    /// <summary>
    /// Turns the proxy's MESSAGE and CONNECTION log lines ("name=value; name=value") into
    /// profile names and values.
    /// </summary>
    public static class ProxyLogExtensions
    {
        public static Dictionary<string, object> GetDictionaryFromMessageInfo(this string line)
        {
            return Parse(line, "Dns.Profile.Message.");
        }

        public static Dictionary<string, object> GetDictionaryFromConnectionInfo(this string line)
        {
            return Parse(line, "Dns.Profile.Connection.");
        }

        private static Dictionary<string, object> Parse(string line, string prefix)
        {
            var profiles = new Dictionary<string, object>();
            // Example: "a=1; b = 2;;c;x=y=z" gives a="1", b="2" and x="y=z" under the prefix. "c"
            // has no '=' and is dropped, a repeated name keeps its last value, and a null line
            // gives an empty dictionary.
            foreach (var pair in (line ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2))
                profiles[prefix + pair[0].Trim()] = pair[1].Trim();
            return profiles;
        }
    }
}

using System;
using System.Text.RegularExpressions;

namespace Evrania.Services.Windows.CloudClient.Api.Discovery
{
    /// <summary>
    /// Class used for extracting URL authorities.
    /// </summary>
    public class UrlAuthorityExtractor
    {
        /// <summary>
        /// Regular expression that extracts a new url (for redirection) from a full url.
        /// </summary>
        private const string HttpsUrlRegex = "(?<newUrl>http(?:s{0,1})://[^/]*)";

        /// <summary>
        /// Extracts the URL authority.
        /// </summary>
        public string Extract(string fullUrl)
        {
            // The first http(s) authority in the string wins, so an address nested inside a path
            // or query does not replace the URL's own host. The scheme match is case-sensitive,
            // lowercase only.
            var match = Regex.Match( fullUrl, HttpsUrlRegex );
            if ( match.Success ) 
                return match.Groups["newUrl"].Value;
            throw new ArgumentException(string.Format("Invalid url: {0}", fullUrl));
        }

        /// <summary>
        /// Extracts the URL authority.
        /// </summary>
        public Uri Extract(Uri fullUri)
        {
            if ( fullUri == null )
                throw new ArgumentException( "Invalid Uri for authority extraction." );
            return new Uri( string.Format( "{0}://{1}", fullUri.Scheme, fullUri.Authority ) );
        }
    }
}

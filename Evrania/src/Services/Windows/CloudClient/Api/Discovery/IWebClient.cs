using System;
using System.Collections.Specialized;
using System.IO;

namespace Evrania.Services.Windows.CloudClient.Api.Discovery
{
    /// <summary>
    /// An abstraction of the methods on <see cref="System.Net.WebClient"/> that are used by <see cref="WebUserDiscoveryApi"/>.
    /// </summary>
    public interface IWebClient
    {
        /// <summary>
        /// Must throw WebClientExceptionApi for HTTP error statuses, because discovery reads the
        /// status and headers from it.
        /// </summary>
        string DownloadString(Uri uri);
        Stream OpenDownloadStream(Uri uri, NameValueCollection headers);
    }
}

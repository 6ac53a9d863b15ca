using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using Evrania.Services.Windows.CloudClient.Api.Discovery;
using Evrania.Services.Windows.CloudClient.Api.Exceptions;
using NServiceBus.Logging;

namespace Evrania.Services.Windows.CloudClient.Api
{
    public class AppWebClientApi : IWebClient
    {
        private static readonly ILog _log = LogManager.GetLogger<AppWebClientApi>();

        public string DownloadString(Uri uri)
        {
            try
            {
                using(var client = new WebClient())
                {
                    // Call-id headers are added before the request so each discovery call can be
                    // matched to its log line.
                    var callId = ApiHeaders.AddCallIdHeaders(client.Headers);
                    if (_log.IsDebugEnabled)
                        _log.Debug($"DISCO: DownloadString, CallId = {callId}");

                    return client.DownloadString(uri);
                }
            }
            catch (WebException e)
            {
                var response = e.Response as HttpWebResponse;
                // No HTTP response means a transport failure such as DNS, connect or timeout; the
                // original WebException is rethrown so callers can still check its Status.
                if (response == null)
                {
                    if (_log.IsErrorEnabled)
                        _log.Error($"DISCO: DownloadString, Discovery Failed with Status: {e.Status}. {e.Message}");

                    if (MsoServiceWebException.IsConnectionFailure(e))
                    {
                        if (_log.IsErrorEnabled)
                            _log.Error($"DISCO: Connection Failure. Unable to connect to: {uri}");
                    }
                    throw;
                }

                // On a 301 the request is repeated once per redirect, with no depth limit, at the
                // address the response's Location header gives (relative to the old one).
                if (response.StatusCode == HttpStatusCode.MovedPermanently)
                {
                    string newPath = new Uri(uri, response.Headers[HttpResponseHeader.Location]).ToString();
                    if (_log.IsDebugEnabled)
                        _log.Debug($"The url has moved to {newPath}. Performing discovery recursively.");

                    return DownloadString(new Uri(newPath));
                }
                // Every other HTTP status becomes WebClientExceptionApi, which carries the status
                // code, headers and final response URI for discovery to read.
                throw new WebClientExceptionApi(e.Message, response.StatusCode, response.StatusDescription, response.Headers, e, response.ResponseUri);
            }
        }

        private void MergeHeaders(HttpWebRequest request, NameValueCollection headers)
        {
            if(request != null && headers != null && headers.Count > 0)
            {
                // Each caller header overwrites any header of the same name already on the
                // request.
                foreach (string key in headers)
                {
                    request.Headers[key] = headers[key];
                }
            }
        }

        public Stream OpenDownloadStream(Uri uri, NameValueCollection headers)
        {
            try
            {
                var request = (HttpWebRequest)HttpWebRequest.Create(uri);
                request.Method = WebRequestMethods.Http.Get;
                MergeHeaders(request, headers);

                // GetResponse throws WebException for 4xx and 5xx statuses, so a returned stream
                // always comes from a success status. The caller owns the stream and must dispose
                // it.
                var response = (HttpWebResponse)request.GetResponse();

                return response.GetResponseStream();
            }
            catch (WebException e)
            {
                var response = e.Response as HttpWebResponse;
                if (response != null)
                {
                    // The response URI is passed as null here, so callers of this method never get
                    // ResponseUri.
                    throw new WebClientExceptionApi(e.Message, response.StatusCode, response.StatusDescription, response.Headers, e, null);
                }
                // Transport failures with no HTTP response are rethrown unchanged.
                throw;
            }
        }
    }

    /// <summary>
    /// WebClient exceptions. Contains data gathered from HTTP Response.
    /// </summary>
    public class WebClientExceptionApi : Exception
    {
        public WebClientExceptionApi(string message, HttpStatusCode statusCode, string statusDescription,
                                     WebHeaderCollection responseHeaders, Exception innerException, Uri responseUri)
            : base(message, innerException)
        {
            StatusCode = statusCode;
            StatusDescription = statusDescription;
            // When no headers are given, Headers stays null; readers must check for null.
            if (responseHeaders != null)
            Headers = responseHeaders;
            ResponseUri = responseUri;
        }

        /// <summary>
        /// The HTTP response status code
        /// </summary>
        public HttpStatusCode StatusCode { get; private set; }
        /// <summary>
        /// The HTTP response status description, normally only set when there was no Json object to decode with the response, the case where there is at least an XML error returned.
        /// </summary>
        public string StatusDescription { get; private set; }
        /// <summary>
        /// WebHeaderCollection that is Snapshot() of the responses Headers.
        /// </summary>
        public WebHeaderCollection Headers { get; private set; }
        /// <summary>
        /// The uri of the response.
        /// It can be null for unathorized legacy calls when there is no url rewrite rule for failed authorization (when grid-id is missing from request url)
        /// </summary>
        public Uri ResponseUri { get; private set; }
    }
}

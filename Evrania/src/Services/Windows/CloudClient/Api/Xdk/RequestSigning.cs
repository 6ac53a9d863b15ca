/*
 * Signs outgoing cloud API requests by adding call-id headers, a date header and an HMAC-SHA1
 * Authorization header to a header collection. Sign and SignV2 first stamp the call id through
 * ApiHeaders. They then compute the signature over the date, that call id and the request's path
 * and query, keyed by the binding's Base64 secret key. The V2 path also appends a fixed app key to
 * the signed text and sends an app id header. When no headers are supplied, nothing is signed and
 * only a warning is logged.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using NServiceBus.Logging;

using Evrania.Services.Windows.CloudClient.Api.Binding;

namespace Evrania.Services.Windows.CloudClient.Api.Xdk
{

    public static class RequestSigning
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(RequestSigning));
        /// <summary>
        /// Without a binding, the call-id headers are still added but no date or Authorization
        /// header is written, so the request goes out unsigned.
        /// </summary>
        public static void Sign(Uri requestUri, NameValueCollection outgoingHeaders, ApiBinding apiBinding)
        {
            if (outgoingHeaders != null)
            {
                var sessionId = ApiHeaders.AddCallIdHeaders(outgoingHeaders);
                if (apiBinding != null)
                {
                    AddSignatureAndDate(apiBinding, requestUri.AbsoluteUri, ref outgoingHeaders);
                }
                else
                {
                    if (log.IsDebugEnabled) log.Debug("API: Ignoring Sign.AddSignatureAndDate because there is no available binding. SessionId: " + sessionId + " for call " + requestUri.AbsoluteUri);
                }
                if (log.IsDebugEnabled) log.Debug("API: SessionId: " + sessionId + " for call " + requestUri.AbsoluteUri);
            }
            else
            {
                log.Warn("outgoingHeaders are not passed");
            }
        }

        /// <summary>
        /// The date string is computed once and used both in the signature and in the x-mc-date
        /// header, so the header and the signed text always carry the same value.
        /// </summary>
        private static void AddSignatureAndDate(ApiBinding binding, String url, ref NameValueCollection headers)
        {
            // "R" yields the RFC 1123 form in GMT, regardless of the current culture.
            var dateString = DateTime.UtcNow.ToString("R");
            var guid = ApiHeaders.GetCallId(headers);
            var signatureString = CreateSignature(binding, dateString, guid, url);

            string authString = String.Format("{0} {1}:{2}", ApiHeaders.DefaultRealm, binding.AccessKey, signatureString);


            if (headers == null)
                headers = new NameValueCollection();

            // Existing values are removed first because NameValueCollection.Add appends to a name
            // rather than replacing it, which would leave two comma-joined dates or authorization
            // values.
            if (headers[ApiHeaders.EvraniaApiCallRequestDateHeaderName] != null)
                headers.Remove(ApiHeaders.EvraniaApiCallRequestDateHeaderName);

            if (headers[ApiHeaders.EvraniaApiCallRequestAuthorizationHeaderName] != null)
                headers.Remove(ApiHeaders.EvraniaApiCallRequestAuthorizationHeaderName);

            headers.Add(ApiHeaders.EvraniaApiCallRequestDateHeaderName, dateString);
            headers.Add(ApiHeaders.EvraniaApiCallRequestAuthorizationHeaderName, authString);
        }

        private static string CreateSignature(ApiBinding binding, string date, string guid, string url)
        {
            string cleanUrl = RemoveGridUrlFrom(url);

            string dataString = String.Format("{0}:{1}:{2}", date, guid, cleanUrl);
            byte[] data = Encoding.UTF8.GetBytes(dataString);

            // A secret key that is not valid Base64 makes FromBase64String throw FormatException,
            // which propagates out of Sign.
            byte[] keyBytes = Convert.FromBase64String(binding.SecretKey);
            using (HMACSHA1 hmac = new HMACSHA1(keyBytes))
                return Convert.ToBase64String(hmac.ComputeHash(data));
        }

        private static string RemoveGridUrlFrom(string fullUrl)
        {
            Uri url = new Uri(fullUrl);
            return string.Format("{0}{1}", url.AbsolutePath, url.Query);
        }

        /// <summary>
        /// Sets If-Modified-Since to the current UTC time. It uses the public IfModifiedSince
        /// property when reflection finds one, and otherwise writes the raw header with an
        /// invariant-culture date string.
        /// </summary>
        private static void AddIfModifiedSinceHeaderToRequest(HttpWebRequest req)
        {
            var prop = req.GetType().GetProperty("IfModifiedSince", BindingFlags.Instance | BindingFlags.Public);

            if (prop == null)
            {
                req.Headers[HttpRequestHeader.IfModifiedSince] = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                prop.SetValue(req, DateTime.UtcNow, null);
            }
        }

        public static void SignV2(Uri requestUri, NameValueCollection outgoingHeaders, ApiBinding apiBinding)
        {
            if (outgoingHeaders != null)
            {
                var sessionId = ApiHeaders.AddCallIdHeadersV2(outgoingHeaders);
                RequestSigning.AddSignatureAndDateV2(apiBinding, requestUri.AbsoluteUri, ref outgoingHeaders);
                if (log.IsDebugEnabled) log.Debug("API: SessionId V2: " + sessionId + " for call " + requestUri.AbsoluteUri);
            }
            else
            {
                log.Warn("outgoingHeaders are not passed");
            }
        }
        /// <summary>
        /// Same steps as AddSignatureAndDate but signs with CreateSignatureV2; the resulting
        /// Authorization value has the same "MC &lt;accessKey&gt;:&lt;signature&gt;" shape.
        /// </summary>
        public static void AddSignatureAndDateV2(ApiBinding binding, String url, ref NameValueCollection headers)
        {
            var dateString = DateTime.UtcNow.ToString("R");
            var guid = ApiHeaders.GetCallId(headers);
            var signatureString = CreateSignatureV2(binding, dateString, guid, url);

            var authString = ApiHeaders.DefaultRealm + " " + binding.AccessKey + ":" + signatureString;


            if (headers == null)
                headers = new NameValueCollection();

            if (headers[ApiHeaders.EvraniaApiCallRequestDateHeaderName] != null)
                headers.Remove(ApiHeaders.EvraniaApiCallRequestDateHeaderName);

            if (headers[ApiHeaders.EvraniaApiCallRequestAuthorizationHeaderName] != null)
                headers.Remove(ApiHeaders.EvraniaApiCallRequestAuthorizationHeaderName);

            headers.Add(ApiHeaders.EvraniaApiCallRequestDateHeaderName, dateString);
            headers.Add(ApiHeaders.EvraniaApiCallRequestAuthorizationHeaderName, authString);
        }

        private static string CreateSignatureV2(ApiBinding binding, string date, string guid, string url)
        {
            // AppKet hardsoded for development purpose
            var cleanUrl = RemoveGridUrlFrom(url);
            // Unlike CreateSignature, the signed text gets a fourth colon-separated part,
            // ApiHeaders.AppKeyDev, so a V1 and a V2 signature for the same call differ.
            var dataString = date + ":" + guid + ":" + cleanUrl + ":" + ApiHeaders.AppKeyDev;
            var data = Encoding.UTF8.GetBytes(dataString);
            var secretKeyBytes = Convert.FromBase64String(binding.SecretKey);

            using (HMACSHA1 hmac = new HMACSHA1(secretKeyBytes))
                return Convert.ToBase64String(hmac.ComputeHash(data));
        }
    }
}

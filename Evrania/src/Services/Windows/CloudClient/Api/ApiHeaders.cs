/*
 * Holds the header names, realm and codes used to build signed calls to the cloud API, and stamps
 * outgoing header collections with call metadata. AddCallIdHeaders and AddCallIdHeadersV2 write a
 * fresh uppercase GUID as the request id, plus client version, app name and app version, and
 * return that id. RequestSigning then reads the id back through GetCallId, so the same id is both
 * sent and signed. Stamping must therefore happen before signing.
 */
using System;
using System.Collections.Specialized;

namespace Evrania.Services.Windows.CloudClient.Api
{
    /// <summary>
    /// Contains information that can use by classes that are responsible for createing signature for the API request
    /// </summary>
    public class ApiHeaders
    {
        /// <summary>
        /// The product code.
        /// </summary>
        public const string ProductCode = "MRCW";
        public const string DefaultLoginClientId = ProductCode;
        /// <summary>
        /// Prefixed to the Authorization value as "MC &lt;accessKey&gt;:&lt;signature&gt;" by
        /// RequestSigning.
        /// </summary>
        public const string DefaultRealm = "MC";
        public const string ExpiredBindingCode = "0001";
        public const string AccessKeyCannotBeRefreshedCode = "0008";
        /// <summary>
        /// AddCallIdHeadersV2 sends this as the x-mc-app-id header. AppKeyDev is never sent as a
        /// header but is appended to the text signed by the V2 signature.
        /// </summary>
        public const string AppIdDev = "YOUR_APP_ID";
        public const string AppKeyDev = "YOUR_APP_KEY";

        public const string EvraniaApiCallRequestIdHeaderName = "x-mc-req-id";
        public const string EvraniaApiCallRequestAppNameHeaderName = "x-mc-app-name";
        public const string EvraniaApiCallRequestAppIdHeaderName = "x-mc-app-id";
        public const string EvraniaApiCallRequestAppVersionHeaderName = "x-mc-app-version";
        public const string EvraniaApiCallRequestApiClientVersionHeaderName = "x-mc-api-version";
        public const string EvraniaApiCallRequestSwgDeviceId = "x-mc-device-id";
        public const string EvraniaApiCallRequestArgumentsHeaderName = "x-mc-arg";
        public const string EvraniaApiBuildDate = "2017.2.22";
        public const string EvraniaApiCallRequestSwgCustomerToken = "x-mc-auth-token";
        public const string EvraniaApiCallSecureKeyHeaderName = "x-mc-skey";
        public const string EvraniaApiCallRequestDateHeaderName = "x-mc-date";
        public const string EvraniaApiCallRequestAuthorizationHeaderName = "Authorization";
        public const string EvraniaApiCallResponseReasonPhraseHeaderName = "x-mc-reasonphrase";
        public const string EvraniaResponseAuthorizationHeaderName = "WWW-Authenticate";



        /// <summary>
        /// The indexer assignments replace any earlier value for each name, so calling this twice
        /// on one collection leaves only the newer request id.
        /// </summary>
        public static string AddCallIdHeaders(NameValueCollection headers)
        {
            var sessionId = Guid.NewGuid().ToString().ToUpper();
            headers[EvraniaApiCallRequestIdHeaderName] = sessionId;
            headers[EvraniaApiCallRequestApiClientVersionHeaderName] = EvraniaApiBuildDate;
            headers[EvraniaApiCallRequestAppNameHeaderName] = ProductCode;
            headers[EvraniaApiCallRequestAppVersionHeaderName] = GetVersionHeader();
            return sessionId;
        }

        public static string AddCallIdHeadersV2(NameValueCollection headers)
        {
            var sessionId = Guid.NewGuid().ToString().ToUpper();
            headers[EvraniaApiCallRequestIdHeaderName] = sessionId;
            headers[EvraniaApiCallRequestApiClientVersionHeaderName] = EvraniaApiBuildDate;
            headers[EvraniaApiCallRequestAppNameHeaderName] = ProductCode;
            headers[EvraniaApiCallRequestAppVersionHeaderName] = GetVersionHeader();
            headers[EvraniaApiCallRequestAppIdHeaderName] = AppIdDev; // Temporarily hardcoded for development			
            return sessionId;
        }

        /// <summary>
        /// Returns null when the request id header has not been stamped yet.
        /// </summary>
        public static string GetCallId(NameValueCollection headers)
        {
            return headers[EvraniaApiCallRequestIdHeaderName];
        }

        /// <summary>
        /// Always reports the same fixed version string, whatever the running assembly's version
        /// is.
        /// </summary>
        private static string GetVersionHeader()
        {
            return "0.0.0.0";
        }
    }
}

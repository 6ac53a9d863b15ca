/*
 * Writes the standard request headers into a caller's NameValueCollection, replacing any values
 * already stored under those names.
 */
namespace Api.Services.Frameworks.Communication
{
    #region Using Directives

    using System;
    using System.Collections.Specialized;
    using global::Evrania.Services.Windows.CloudClient.Api;

    #endregion

    public class CommunicationHeaders
    {
        public static string AddDefault(NameValueCollection headers, string deviceid)
        {
            // A fresh uppercase GUID per call, returned so the caller can match the request with
            // its id.
            var requestId = Guid.NewGuid().ToString().ToUpper();

            headers[ApiHeaders.EvraniaApiCallRequestIdHeaderName] = requestId;
            headers[ApiHeaders.EvraniaApiCallRequestAppIdHeaderName] = "00000000-0000-0000-0000-000000000000";
            headers[ApiHeaders.EvraniaApiCallRequestApiClientVersionHeaderName] = ApiHeaders.EvraniaApiBuildDate;
            headers[ApiHeaders.EvraniaApiCallRequestSwgDeviceId] = deviceid;

            return requestId;
        }

        public static void AddToken(NameValueCollection headers, string token)
        {
            headers[ApiHeaders.EvraniaApiCallRequestSwgCustomerToken] = token;
        }

        public static void AddArguments(NameValueCollection headers, string arguments)
        {
            headers[ApiHeaders.EvraniaApiCallRequestArgumentsHeaderName] = arguments;
        }
    }
}

namespace Api.Services.Frameworks.Communication
{
    #region Using Directives

    using System;
    using System.Collections.Specialized;

    #endregion

    public class CommunicationHeaders
    {
        /// <summary>
        /// A new uppercase GUID per call serves as the request id and is returned so the caller can
        /// correlate it. Existing values for these headers are overwritten.
        /// </summary>
        public static string AddDefault(NameValueCollection headers, string deviceid)
        {
            var requestId = Guid.NewGuid().ToString().ToUpper();

            headers["x-mc-req-id"] = requestId;
            headers["x-mc-app-id"] = "00000000-0000-0000-0000-000000000000";
            headers["x-mc-api-version"] = "2017.2.22";
            headers["x-mc-device-id"] = deviceid;

            return requestId;
        }

        public static void AddToken(NameValueCollection headers, string token)
        {
            headers["x-mc-auth-token"] = token;
        }

        public static void AddArguments(NameValueCollection headers, string arguments)
        {
            headers["x-mc-arg"] = arguments;
        }
    }
}

/*
 * Base for clients that fetch signed streams. A subclass stores its ApiBinding with
 * SetSignatureData, and each DownloadStream call signs a fresh header set with RequestSigning.Sign
 * and opens a GET stream through the IWebClient.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using Evrania.Services.Windows.CloudClient.Api.Binding;
using Evrania.Services.Windows.CloudClient.Api.Discovery;

namespace Evrania.Services.Windows.CloudClient.Api.Xdk
{
    internal abstract class XdkClientBase
    {
        private ApiBinding _apiBinding;
        private readonly IWebClient _webClient;

        protected XdkClientBase(IWebClient webClient)
            : this(webClient, null)
        {
        }

        protected XdkClientBase(IWebClient webClient, Uri baseUri)
        {
            // The web client is required, unlike the optional base URI.
            if (webClient == null)
                throw new ArgumentNullException("webClient");

            _webClient = webClient;
            BaseUri = baseUri;
        }

        public Uri BaseUri { get; protected set; }

        protected void SetSignatureData(ApiBinding apiBinding)
        {
            _apiBinding = apiBinding;
        }

        protected Stream DownloadStream(Uri requestUri)
        {
            // A new collection per call keeps one request's signature headers out of the next; the
            // caller owns the returned stream.
            var headers = new NameValueCollection();
            RequestSigning.Sign(requestUri, headers, _apiBinding);

            return _webClient.OpenDownloadStream(requestUri, headers);
        }
    }
}

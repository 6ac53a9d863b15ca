/*
 * Sends the Api's JSON requests to the cloud with retries, and offers one plain XML download
 * besides. Each public Execute method wraps its request, or list of requests, and hands it to
 * SendAsync. SendAsync serialises the envelope once and then loops: it builds fresh headers and a
 * fresh message, sends them, reads the envelope, and then returns the data, waits and tries again,
 * or throws. UpdateCustomer sets the shared customer state. The customer's region decides the
 * address and its value is sent as the token, so it should be set before the first call; until
 * then, requests go to BaseUri.
 */
namespace Api.Services.Frameworks.Communication
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Runtime.Serialization.Json;
    using System.Text;
    using System.Threading.Tasks;
    using System.Xml.Serialization;
    using Contracts.Requests;
    using Contracts.Responses;
    using Entities;
    using Interfaces;
    using NServiceBus.Logging;

    #endregion

    /// <summary>
    /// The Api's HTTP client. Every request is a POST to "{customer region}/api/{endpoint}" with the
    /// default headers, the customer token and a JSON body {"data": [requests]}; the answer is
    /// {"data": [...], "meta": {"status"}, "fail": [{"key", "errors": [...]}]}. Transport errors,
    /// server errors and errors marked retryable are tried again as the resilience policies say;
    /// a refusal of the customer's credentials (401, 403) is handed to HandleExceptionAsync before
    /// it is thrown.
    /// </summary>
    public class WebRequester : IRequester
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(WebRequester));

        public WebRequester(string baseUri)
        {
            BaseUri = baseUri;
        }

        /// <summary>The update region address, for requests that name no customer region.</summary>
        private string BaseUri { get; }

        /// <summary>
        /// Null until UpdateCustomer is called, so early requests go to BaseUri and AddToken
        /// receives null.
        /// </summary>
        private ContextInfo<string> Customer { get; set; }

        /// <summary>Called with the failure, the errors the server listed, the endpoint and the request id.</summary>
        public Func<Exception, List<ExceptionInfo>, string, string, Task> HandleExceptionAsync { get; set; }

        /// <summary>
        /// SendAsync fixes its uri once, before its first attempt, but reads the token again on
        /// every attempt. A customer swapped in mid-call therefore changes the token of later
        /// retries but not their address.
        /// </summary>
        public void UpdateCustomer(ContextInfo<string> customer)
        {
            Customer = customer;
        }

        /// <summary>
        /// A plain GET with the default policy's timeout, no custom headers and no retries. It
        /// blocks on .Result, so failures surface wrapped in an AggregateException.
        /// </summary>
        public TResponse ExecuteXmlRequest<TResponse>(string uri) where TResponse : class
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(ResiliencePolicies.Default.Timeout) })
            using (var stream = client.GetStreamAsync(uri).Result)
            {
                return (TResponse)new XmlSerializer(typeof(TResponse)).Deserialize(stream);
            }
        }

        /// <summary>
        /// Sends an empty request list and returns the first data item, or default(TResponse) when
        /// the server returns no data.
        /// </summary>
        public async Task<TResponse> ExecuteRequestAsync<TResponse>(string endpoint, ResiliencePolicies resilience)
        {
            return (await SendAsync<object, TResponse>(endpoint, new List<object>(), null, resilience, null)).FirstOrDefault();
        }

        public async Task<TResponse> ExecuteRequestAsync<TRequest, TResponse>(string endpoint, TRequest request, ResiliencePolicies resilience)
        {
            // Only the first response item is kept; any further items are dropped.
            return (await SendAsync<TRequest, TResponse>(endpoint, new List<TRequest> { request }, null, resilience, null)).FirstOrDefault();
        }

        /// <summary>
        /// Here the raw bytes are the HTTP body and the serialised request travels in the arguments
        /// header; see SendAsync.
        /// </summary>
        public async Task<TResponse> ExecuteRequestAsync<TRequest, TResponse>(string endpoint, TRequest request, byte[] requestData, ResiliencePolicies resilience, string contentType = "application/json")
        {
            return (await SendAsync<TRequest, TResponse>(endpoint, new List<TRequest> { request }, requestData, resilience, contentType)).FirstOrDefault();
        }

        /// <summary>
        /// Returns every data item the server sent, in the server's order, or an empty list.
        /// </summary>
        public async Task<List<TResponse>> ExecuteMultiRequestAsync<TRequest, TResponse>(string endpoint, List<TRequest> requests, ResiliencePolicies resilience)
        {
            return await SendAsync<TRequest, TResponse>(endpoint, requests, null, resilience, null);
        }

        /// <summary>
        /// Sends the requests; with requestData the data is the body and the requests travel in
        /// the arguments header.
        /// </summary>
        private async Task<List<TResponse>> SendAsync<TRequest, TResponse>(string endpoint, List<TRequest> requests, byte[] requestData, ResiliencePolicies resilience, string contentType)
        {
            // Serialised once and reused by every attempt, so retries send identical content.
            var envelope = Serialize(new Request<TRequest> { Data = requests });
            // TrimEnd stops a region ending in '/' from producing "region//api/endpoint".
            var uri = $"{(Customer?.RegionUri ?? BaseUri).TrimEnd('/')}/api/{endpoint}";

            // The loop exits only by return or throw. With Retries = 2, attempts 0 and 1 may retry
            // and attempt 2 returns or throws, so at most three sends are made.
            for (var attempt = 0; ; attempt++)
            {
                // Headers are rebuilt on each attempt, so the request id passed to
                // HandleExceptionAsync is the one from the final attempt.
                var headers = new NameValueCollection();
                var requestId = CommunicationHeaders.AddDefault(headers, CommunicationDevice.Identifier);
                CommunicationHeaders.AddToken(headers, Customer?.Value);

                // A new message is built on each attempt because HttpClient refuses to send the
                // same HttpRequestMessage twice.
                var message = new HttpRequestMessage(HttpMethod.Post, uri);
                if (requestData == null)
                {
                    message.Content = new ByteArrayContent(envelope);
                    message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                }
                else
                {
                    // The envelope travels as UTF-8 text in the arguments header because the body
                    // is taken by requestData.
                    CommunicationHeaders.AddArguments(headers, Encoding.UTF8.GetString(envelope));
                    message.Content = new ByteArrayContent(requestData);
                    // A null contentType falls back to octet-stream; the public overload itself
                    // defaults to application/json.
                    message.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType ?? "application/octet-stream");
                }

                // Headers whose value is null are skipped. TryAddWithoutValidation passes the
                // values through without format checks.
                foreach (var name in headers.AllKeys.Where(n => headers[n] != null))
                    message.Headers.TryAddWithoutValidation(name, headers[name]);

                HttpResponseMessage answer;
                try
                {
                    // A timeout from this per-attempt client surfaces as a TaskCanceledException,
                    // which the filter below treats like a transport error.
                    using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(resilience.Timeout) })
                        answer = await client.SendAsync(message);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    if (attempt < resilience.Retries)
                    {
                        Log.Warn($"{endpoint} - attempt {attempt + 1} failed: {ex.Message}; trying again.");
                        await Task.Delay(Backoff(attempt));
                        continue;
                    }
                    // A bare throw rethrows the last transport error with its original stack.
                    throw;
                }

                // The body is read whatever the status is, because error answers carry their
                // failure list in it.
                var body = await answer.Content.ReadAsByteArrayAsync();
                Response<TResponse> response = null;
                try
                {
                    response = Deserialize<Response<TResponse>>(body);
                }
                catch (Exception)
                {
                    // A body that is no response envelope leaves only the HTTP status to go by.
                }

                // The errors of all failures are flattened into one list; a null failure list or
                // null error list counts as empty.
                var errors = (response?.Failures ?? Enumerable.Empty<ResponseFailureData>())
                    .SelectMany(f => f.Errors ?? Enumerable.Empty<ResponseErrorData>())
                    .Select(e => new ExceptionInfo(e.Field, e.Code, e.Message, e.Retryable))
                    .ToList();

                // Success needs three things: a 2xx status, a parsable envelope and no listed
                // errors. A 200 that carries failures therefore takes the error path.
                if (answer.IsSuccessStatusCode && response != null && errors.Count == 0)
                    return (response.Data ?? Enumerable.Empty<TResponse>()).ToList();

                // Errors.All is true on an empty list, hence the Count guard. A 400 with a single
                // retryable error is retried; a 400 with mixed errors is not; any 5xx is retried
                // even with no errors.
                var retryable = (int)answer.StatusCode >= 500 || (errors.Count > 0 && errors.All(e => e.Retryable));
                if (retryable && attempt < resilience.Retries)
                {
                    Log.Warn($"{endpoint} - attempt {attempt + 1} answered {(int)answer.StatusCode}; trying again.");
                    await Task.Delay(Backoff(attempt));
                    continue;
                }

                // For example: "sessions - 403 Forbidden: code message; code message".
                var exception = new WebException($"{endpoint} - {(int)answer.StatusCode} {answer.ReasonPhrase}: {string.Join("; ", errors.Select(e => $"{e.Code} {e.Message}"))}");
                // Only 401 and 403 reach the handler. It is awaited before the throw, so its work
                // finishes first; if the handler itself throws, its exception escapes instead.
                if (HandleExceptionAsync != null && (answer.StatusCode == HttpStatusCode.Unauthorized || answer.StatusCode == HttpStatusCode.Forbidden))
                    await HandleExceptionAsync(exception, errors, endpoint, requestId);
                throw exception;
            }
        }

        /// <summary>Waits longer after each failed attempt: 0.25 s, 0.5 s, 1 s ... at most 8 s.</summary>
        private static TimeSpan Backoff(int attempt) => TimeSpan.FromMilliseconds(Math.Min(8000, 250 * Math.Pow(2, attempt)));

        /// <summary>
        /// The declared type is used for serialisation, not the runtime type.
        /// </summary>
        private static byte[] Serialize<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Throws on a body that is not a JSON envelope; SendAsync catches this and falls back on
        /// the HTTP status.
        /// </summary>
        private static T Deserialize<T>(byte[] body)
        {
            using (var stream = new MemoryStream(body))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }
}

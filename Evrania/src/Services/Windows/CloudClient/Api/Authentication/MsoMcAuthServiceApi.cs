/*
 * Authenticate turns the mailbox, method and parameters into a LoginRequestRaw, sends it through
 * Post and either hands back the binding or throws one of two exception types. GetSsoData and
 * Logout go through the same Post path. TestAuthentication calls Authenticate and then Logout, and
 * folds either exception into a result instead of throwing. Post returns the status, its reason
 * phrase and any parsed envelope for every HTTP answer, so callers decide what a refusal means
 * from StatusCode and the subcode of the description.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Api.Services.Security.Provider;
using Evrania.Services.Windows.CloudClient.Api.Binding;
using Evrania.Services.Windows.CloudClient.Api.Data;
using Evrania.Services.Windows.CloudClient.Api.Exceptions;
using Evrania.Services.Windows.CloudClient.Api.Xdk;
using Evrania.Services.Windows.Interfaces.Data.Authentication;
using NServiceBus.Logging;

namespace Evrania.Services.Windows.CloudClient.Api.Authentication
{
    /// <summary>
    /// Signs a mailbox in to the cloud and out again. Requests are JSON POSTs to
    /// "{service}/api/login/..." in the v2 envelope {"data": [...]}, with the call id headers;
    /// logout is signed with the binding. A refusal comes back as 401/403/404 with the reason
    /// phrase "NNNN text", whose subcode says why (ApiError): the two-step subcodes become
    /// TwoStepAuthenticationException, the others MsdAuthMethodException.
    /// </summary>
    public class MsoMcAuthServiceApi : IMcAuthService
    {
        /// <summary>
        /// Post writes one debug line through it for each answered request.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger<MsoMcAuthServiceApi>();

        public McAuthServiceResponse Authenticate(Uri serviceUrl, string mailboxAddress, AuthMethodType authMethodType, NameValueCollection parameters,
            ITunnelledIntergatedAuthenticator authenticator, ITunnelledSsoAuthenticator ssoAuthenticator, string oldToken = null, IAuthenticationProvider authProvider = null)
        {
            // Only BasicCloud, BasicAd and SingleSignOn get past this check. Any other type is
            // refused as Forbidden before a request is sent.
            if (!AuthMethod.CanHaveCredential(authMethodType) && authMethodType != AuthMethodType.SingleSignOn)
                throw new MsdAuthMethodException(new AuthMethod(authMethodType, AuthMethodStatus.Forbidden), $"{authMethodType} sign-in is not offered by this client.");

            // Parameters that are absent, or a null collection, leave their fields null, and null
            // fields are left out of the JSON. Deserialize gives null for a null or empty
            // oldToken, so a first step sends no accessKey.
            var request = new LoginRequestRaw
            {
                EmailAddress = mailboxAddress,
                AuthType = ToAuthType(authMethodType),
                CustomerToken = parameters?["customerToken"],
                Password = parameters?["password"],
                SamlKey = parameters?["samlKey"],
                VerificationCode = parameters?["verificationCode"],
                // The second step of a two-step sign-in names the first step's binding.
                AccessKey = ApiBinding.Deserialize(oldToken)?.AccessKey
            };

            // No signing binding is passed, so the request carries the call id headers rather than
            // a signature.
            var answer = Post<LoginRequestRaw, ApiBinding>(new Uri(serviceUrl, "api/login/login"), request, null);
            // Null when the body held no envelope or an empty data array.
            var binding = answer.Data?.FirstOrDefault();

            // The binding is stamped even on a refusal, so a first-step binding passed on in a
            // TwoStepAuthenticationException still says which mailbox and cloud it came from.
            if (binding != null)
            {
                binding.Email = mailboxAddress;
                binding.ServiceUrl = serviceUrl.AbsoluteUri;
            }

            // Both conditions are needed. A 200 without a binding falls through to the last throw,
            // and ToStatus maps 200 to Failed.
            if (answer.StatusCode == HttpStatusCode.OK && binding != null)
            {
                return new McAuthServiceResponse { ApiBinding = binding };
            }

            // Built here only to read Subcode and Message from the status description.
            var refusal = new MsoServiceWebException(answer.StatusCode, answer.StatusDescription, null);
            if (answer.StatusCode == HttpStatusCode.Unauthorized && TwoStepAuthenticationException.IsTwoStepAuthenticationErrorCode(refusal.Subcode))
            {
                // A code that was sent and refused (invalid, expired, or one attempt too many)
                // leaves the sign-in unauthorised or denied; the first-step binding stays for another try.
                if (request.VerificationCode != null && (refusal.Subcode == 20 || refusal.Subcode == 13 || refusal.Subcode == 19))
                    throw new TwoStepAuthenticationException(binding, new AuthMethod(authMethodType, refusal.Subcode == 19 ? AuthMethodStatus.Denied : AuthMethodStatus.Unauthorized), answer.StatusDescription);

                // Every other two-step refusal, including a first step whose code has just been
                // sent, goes through FromUnauthorizedResponse with the binding, which may be null.
                throw TwoStepAuthenticationException.FromUnauthorizedResponse(authMethodType, new AuthenticationRequestResult
                {
                    HttpStatusCode = answer.StatusCode,
                    StatusDescription = answer.StatusDescription,
                    TwoStepAuthenticationBinding = binding
                }, refusal);
            }

            // Every remaining refusal. For example, 403 with the PasswordExpired subcode gives
            // status PasswordExpired, and 500 gives Failed whatever its subcode.
            throw new MsdAuthMethodException(new AuthMethod(authMethodType, ToStatus(answer.StatusCode, refusal.Subcode)), refusal.Message);
        }

        /// <summary>
        /// Posts only the mailbox address and expects one SamlResponseRaw in the envelope.
        /// </summary>
        public SingleSignOnData GetSsoData(Uri serviceUrl, string mailboxAddress)
        {
            var answer = Post<LoginRequestRaw, SamlResponseRaw>(new Uri(serviceUrl, "api/login/get-sso-data"), new LoginRequestRaw { EmailAddress = mailboxAddress }, null);
            var data = answer.Data?.FirstOrDefault();
            // Any non-200 status or empty envelope is reported under SingleSignOn, because that is
            // the method this data serves.
            if (answer.StatusCode != HttpStatusCode.OK || data == null)
            {
                var refusal = new MsoServiceWebException(answer.StatusCode, answer.StatusDescription, null);
                throw new MsdAuthMethodException(new AuthMethod(AuthMethodType.SingleSignOn, ToStatus(answer.StatusCode, refusal.Subcode)), refusal.Message);
            }

            return new SingleSignOnData(data.IdpUrl, data.ExpectedRedirect);
        }

        /// <summary>
        /// No old token is passed, so each test is a fresh first sign-in.
        /// </summary>
        public McAuthTestAuthenticationResponse TestAuthentication(Uri serviceUrl, string mailboxAddress, AuthMethodType authMethodType, NameValueCollection parameters)
        {
            try
            {
                // No authenticators and no old token are passed, so the request carries only what
                // parameters hold.
                var response = Authenticate(serviceUrl, mailboxAddress, authMethodType, parameters, null, null);
                // The new binding is ended at once so the test leaves none behind. The bool result
                // of Logout is ignored.
                Logout(response.ApiBinding);
                return new McAuthTestAuthenticationResponse { Result = new TestLoginResult(new AuthState(new[] { new AuthMethod(authMethodType, AuthMethodStatus.Succeeded) }), true) };
            }
            catch (TwoStepAuthenticationException ex)
            {
                // A two-step refusal still counts as a finished test. Its Method carries the
                // status it was built with.
                return new McAuthTestAuthenticationResponse { Result = new TestLoginResult(new AuthState(new[] { ex.Method }), true, ex.Message) };
            }
            catch (MsdAuthMethodException ex)
            {
                // Exceptions other than these two, such as a WebException without a response from
                // Post, propagate to the caller.
                return new McAuthTestAuthenticationResponse { Result = new TestLoginResult(new AuthState(new[] { ex.Method }), true, ex.Message) };
            }
        }

        /// <summary>Ends the binding; true when the cloud accepted the signed request.</summary>
        public bool Logout(ApiBinding binding)
        {
            // A first-step binding is never active, so it is never sent. A binding without
            // ServiceUrl has no address to send to.
            if (binding == null || !binding.IsActive || binding.ServiceUrl == null)
                return false;

            // A null request gives an empty body, and the binding itself signs the call.
            var answer = Post<object, object>(new Uri(new Uri(binding.ServiceUrl), "api/login/logout"), null, binding);
            return answer.StatusCode == HttpStatusCode.OK;
        }

        /// <summary>
        /// After the check in Authenticate, only BasicCloud reaches the default.
        /// </summary>
        private static string ToAuthType(AuthMethodType type)
        {
            switch (type)
            {
                case AuthMethodType.BasicAd: return "BASIC-AD";
                case AuthMethodType.SingleSignOn: return "SAML";
                default: return "BASIC-CLOUD";
            }
        }

        /// <summary>The status of a refused sign-in, from the HTTP status and its ApiError subcode.</summary>
        private static AuthMethodStatus ToStatus(HttpStatusCode status, int subcode)
        {
            // The subcode is cast to the enum of its status. Values not listed fall to that
            // status's default, so 401 with an unlisted subcode gives Unauthorized.
            switch (status)
            {
                case HttpStatusCode.Unauthorized:
                    switch ((ApiError.Unauthorized.Subcode)subcode)
                    {
                        case ApiError.Unauthorized.Subcode.InvalidCredentials: return AuthMethodStatus.InvalidCredential;
                        case ApiError.Unauthorized.Subcode.NotFromValidIp: return AuthMethodStatus.InvalidIpRange;
                        case ApiError.Unauthorized.Subcode.AccountLocked: return AuthMethodStatus.AccountLockedOut;
                        case ApiError.Unauthorized.Subcode.AccessKeyCannotBeRefreshed: return AuthMethodStatus.AccessKeyCannotBeRefreshed;
                        default: return AuthMethodStatus.Unauthorized;
                    }
                case HttpStatusCode.Forbidden:
                    switch ((ApiError.Forbidden.Subcode)subcode)
                    {
                        case ApiError.Forbidden.Subcode.PasswordExpired: return AuthMethodStatus.PasswordExpired;
                        case ApiError.Forbidden.Subcode.TooManyBindings: return AuthMethodStatus.TooManyBindings;
                        default: return AuthMethodStatus.Denied;
                    }
                case HttpStatusCode.NotFound:
                    // Any 404 subcode other than DomainNotManagedOnGrid gives NotFound.
                    return subcode == (int)ApiError.NotFound.Subcode.DomainNotManagedOnGrid ? AuthMethodStatus.DomainNotManagedOnGrid : AuthMethodStatus.NotFound;
                default:
                    // Statuses other than 401, 403 and 404, including 200, give Failed.
                    return AuthMethodStatus.Failed;
            }
        }

        /// <summary>
        /// Data stays null when the body could not be read as a v2 envelope.
        /// </summary>
        private class Answer<TData>
        {
            public HttpStatusCode StatusCode;
            public string StatusDescription;
            public List<TData> Data;
        }

        /// <summary>POSTs {"data": [request]} (or nothing) and reads the v2 envelope of the answer, whatever its status.</summary>
        private static Answer<TData> Post<TRequest, TData>(Uri uri, TRequest request, ApiBinding signingBinding) where TRequest : class
        {
            var httpRequest = (HttpWebRequest)WebRequest.Create(uri);
            httpRequest.Method = WebRequestMethods.Http.Post;
            httpRequest.ContentType = "application/json";

            var headers = new NameValueCollection();
            // A request gets either the signature or the call id headers, never both.
            if (signingBinding != null)
                RequestSigning.Sign(uri, headers, signingBinding);
            else
                ApiHeaders.AddCallIdHeaders(headers);
            foreach (string name in headers)
                httpRequest.Headers[name] = headers[name];

            // A null request is still written as a zero-length body, and the JSON content type is
            // kept.
            var body = request == null ? new byte[0] : Serialize(new LoginEnvelopeRaw<TRequest> { Data = new[] { request } });
            using (var stream = httpRequest.GetRequestStream())
                stream.Write(body, 0, body.Length);

            HttpWebResponse response;
            try
            {
                // Throws for 4xx and 5xx statuses.
                response = (HttpWebResponse)httpRequest.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse refused)
            {
                // A refusal with an HTTP response becomes an ordinary answer so callers can read
                // its status and subcode. A WebException without a response, such as a timeout,
                // propagates.
                response = refused;
            }

            using (response)
            using (var content = new MemoryStream())
            {
                // The body is buffered so that it can be read from the start even when it is
                // empty.
                response.GetResponseStream()?.CopyTo(content);
                var answer = new Answer<TData> { StatusCode = response.StatusCode, StatusDescription = response.StatusDescription };
                try
                {
                    content.Position = 0;
                    // An answer with no data member leaves Data null instead of an empty list.
                    answer.Data = ((ApiV2ResponseRaw<TData>)new DataContractJsonSerializer(typeof(ApiV2ResponseRaw<TData>)).ReadObject(content)).Data?.ToList();
                }
                catch (SerializationException)
                {
                    // No envelope in the body: the status and its reason phrase are all there is.
                }

                // Only the path is logged, not the body, so passwords and codes in the request
                // stay out of the log.
                Log.Debug($"API: {uri.AbsolutePath} answered {(int)answer.StatusCode} {answer.StatusDescription}");
                return answer;
            }
        }

        private static byte[] Serialize<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Wraps the single request in a one-element data array, matching the v2 envelope that
        /// answers use.
        /// </summary>
        [DataContract]
        private class LoginEnvelopeRaw<T>
        {
            [DataMember(Name = "data")]
            public T[] Data { get; set; }
        }

        /// <summary>
        /// With EmitDefaultValue false, every null field is left out of the JSON, so each call
        /// sends only what it filled in.
        /// </summary>
        [DataContract]
        private class LoginRequestRaw
        {
            [DataMember(Name = "emailAddress", EmitDefaultValue = false)]
            public string EmailAddress { get; set; }

            [DataMember(Name = "authType", EmitDefaultValue = false)]
            public string AuthType { get; set; }

            [DataMember(Name = "customerToken", EmitDefaultValue = false)]
            public string CustomerToken { get; set; }

            [DataMember(Name = "password", EmitDefaultValue = false)]
            public string Password { get; set; }

            [DataMember(Name = "samlKey", EmitDefaultValue = false)]
            public string SamlKey { get; set; }

            [DataMember(Name = "verificationCode", EmitDefaultValue = false)]
            public string VerificationCode { get; set; }

            [DataMember(Name = "accessKey", EmitDefaultValue = false)]
            public string AccessKey { get; set; }
        }
    }
}

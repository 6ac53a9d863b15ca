/*
 * Finds which service grid handles a mailbox and which authentication methods that grid offers.
 * DiscoverMsoServiceAddress asks GetMostFriendly for a candidate. CheckForAlreadyKnownGrids first
 * maps known mailbox domains, or the static ServiceAddress, to a base URL; failing that,
 * ServiceAddress is probed directly. A probe requests the login discovery URI through IWebClient
 * and counts only a 401 or 403 reply as a hit, keeping that reply as a WebClientExceptionApi.
 * DiscoverAuthTypes then turns the reply's subcode and WWW-Authenticate header into AuthMethod
 * entries, and failures surface to callers as MsdAuthException or MsdAuthGlobalException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Globalization;
using System.Linq;
using Evrania.Services.Windows.CloudClient.Api.Exceptions;
using Evrania.Services.Windows.Interfaces.Data.Authentication;
using Evrania.Windows.Security;
using Evrania.Windows.Security.Sspi;
using NServiceBus.Logging;

namespace Evrania.Services.Windows.CloudClient.Api.Discovery
{
    public class WebUserDiscoveryApi : IUserDiscovery
    {
        private readonly IWebClient _webClient;
        /// <summary>
        /// Prefixes that mark a stored discovery URL as legacy; IsLegacyDiscoveryUrl matches them
        /// case-insensitively against the start of the URL.
        /// </summary>
        private readonly List<string> _legacyDiscoveryUrls =
            new List<string>
                {
                    "https://mso4-uk.vendor.example",
                    "https://mso4-us.vendor.example",
                    "https://mso4-za.vendor.example",
                    "https://mso4.vendor-offshore.example",
                    "https://mso4-im.vendor.example",
                    "https://mso4-alpha.vendor.example",

                    "https://dev-sl-1.devuk.vendor-lan.example:8081",
                    "https://dev-sl-1.dev.vendor-lan.example:8070"
                };

        /// <summary>
        /// Base URL for the first known mailbox suffix in CheckForAlreadyKnownGrids; the Dev
        /// constant serves the third suffix group.
        /// </summary>
        private const string DefaultDiscoveryUrl = "https://api.vendor.example";
        private const string DefaultDiscoveryUrlDev = "https://dev-api.vendor.example";

        private const string DiscoveryLogPrefix = "DISCO";

        /// <summary>
        /// Relative login path where {0} is the mailbox and {1} the login client id; its leading
        /// slash makes it replace any path on the base URI.
        /// </summary>
        public const string DiscoveryUrl = "/login/{0}/{1}?forceRedirect=true";

        private static readonly ILog log = LogManager.GetLogger<WebUserDiscoveryApi>();

        /// <summary>
        /// Static and shared by all instances; when true, the known-domain table is skipped and a
        /// probe hit keeps the configured base URL instead of the response's address.
        /// </summary>
        public static bool UsingOverrides { get; private set; }

        /// <summary>
        /// Static grid name (Key) and base URI (Value), used as the configured grid whenever no
        /// known mailbox domain applies.
        /// </summary>
        public static KeyValuePair<string, Uri> ServiceAddress { get; private set; }

        public WebUserDiscoveryApi()
            : this(null)
        {
        }

        /// <summary>
        /// A null web client falls back to AppWebClientApi, which follows 301 replies and wraps
        /// HTTP error replies in WebClientExceptionApi.
        /// </summary>
        public WebUserDiscoveryApi(IWebClient webClient)
        {
            _webClient = webClient ?? new AppWebClientApi();
        }

        /// <summary>
        /// The result holds the grid name, the base URI to use for that grid and the auth methods
        /// parsed from its 401 reply.
        /// </summary>
        public virtual UserDiscoveryResponse DiscoverMsoServiceAddress(string mailbox, string nameOfGrid)
        {
            try
            {
                var grid = GetMostFriendly(mailbox, nameOfGrid);
                // Null means neither lookup produced a 401 or 403 reply, so the outcome is
                // reported as a connection failure.
                if (grid == null)
                {
                    throw new MsdAuthGlobalException(GlobalAuthStatus.ConnectFailed);
                }

                if (log.IsDebugEnabled)
                {
                    log.Debug($"{LogPrefix.Area.Discovery}: Using {grid.Item1} grid at [{grid.Item2}], Auth State = {(grid.Item3 == null ? "<none>" : grid.Item3.Message)} ({(grid.Item3 == null ? "<none>" : grid.Item3.StatusCode.ToString())})");
                }

                var gridName = grid.Item1;
                var authMethods = DiscoverAuthTypes(grid.Item3);
                var endPoint = grid.Item2;

                return new UserDiscoveryResponse(gridName, endPoint, authMethods);
            }
            catch (MsdAuthException)
            {
                // MsdAuthException passes through unchanged so its status is kept.
                throw;
            }
            catch (WebException e)
            {
                // A raw WebException arrives here when a probe in CheckForAlreadyKnownGrids got no
                // HTTP response at all; its transport status picks Offline, ConnectFailed or
                // Failed.
                if (log.IsErrorEnabled)
                    log.Error("DISCO: discovery unhandled exception ", e);

                if (e.Status == WebExceptionStatus.Timeout)
                    throw new MsdAuthGlobalException(GlobalAuthStatus.Offline);

                if (e.Status == WebExceptionStatus.ConnectFailure ||
                    e.Status == WebExceptionStatus.NameResolutionFailure ||
                    e.Status == WebExceptionStatus.ProxyNameResolutionFailure)
                {
                    throw new MsdAuthGlobalException(GlobalAuthStatus.ConnectFailed);
                }

                throw new MsdAuthGlobalException(GlobalAuthStatus.Failed);
            }
            catch (Exception e)
            {
                // Everything else, such as the realm error from DiscoverAuthTypes, is logged and
                // reported as Failed.
                if (log.IsErrorEnabled)
                    log.Error("DISCO: discovery unhandled exception ", e);

                throw new MsdAuthGlobalException(GlobalAuthStatus.Failed);
            }
        }

        /// <summary>
        /// Returns a triple of grid name, base URI and 401/403 reply for a mailbox on a known
        /// domain, or when a grid name is supplied; returns null when there is nothing to try or
        /// the probe gives any other result.
        /// </summary>
        private Tuple<string, Uri, WebClientExceptionApi> CheckForAlreadyKnownGrids(string mailbox, string nameOfGrid)
        {
            string gridName = null;
            Uri baseUrl = null;
            if (!UsingOverrides)
            {
                // Plain case-insensitive suffix tests on the whole mailbox string pick a fixed
                // grid and base URL, and the first matching branch wins.
                if (mailbox.EndsWith("vendor.example", StringComparison.InvariantCultureIgnoreCase))
                {
                    gridName = "AC";
                    baseUrl = new Uri(DefaultDiscoveryUrl);
                }
                else if (mailbox.EndsWith("devlab.example", StringComparison.InvariantCultureIgnoreCase) ||
                         mailbox.EndsWith("devlab03.example", StringComparison.InvariantCultureIgnoreCase))
                {
                    gridName = "IT";
                    baseUrl = new Uri("https://dev-sl-1.devuk.vendor-lan.example:8081");
                }
                else if (mailbox.EndsWith("vendor-excore.example", StringComparison.InvariantCultureIgnoreCase) ||
                         mailbox.EndsWith("vendor-net.example", StringComparison.InvariantCultureIgnoreCase))
                {
                    gridName = "DEV";
                    baseUrl = new Uri(DefaultDiscoveryUrlDev);
                }
            }

            if (string.IsNullOrEmpty(gridName))
            {
                // Only whether nameOfGrid is empty matters here; the name and URL themselves come
                // from the static ServiceAddress.
                if (!string.IsNullOrEmpty(nameOfGrid))
                {
                    baseUrl = ServiceAddress.Value;
                    gridName = ServiceAddress.Key;
                }
                else
                {
                    gridName = null;
                    baseUrl = null;
                }

            }

            // Also reached when ServiceAddress has no key.
            if (gridName == null)
                return null;

            if (log.IsDebugEnabled)
            {
                log.Debug(string.Format("{0}: Found {1} grid at [{2}].", DiscoveryLogPrefix, gridName, baseUrl));
            }

            try
            {
                var discoveryUri = GetDiscoveryUri(baseUrl, mailbox);
                // A successful reply falls through to the null at the end. A failure with no HTTP
                // response escapes as WebException to DiscoverMsoServiceAddress, because only
                // WebClientExceptionApi is caught.
                _webClient.DownloadString(discoveryUri);
            }
            catch (WebClientExceptionApi webException)
            {
                if (log.IsDebugEnabled)
                    log.Debug(DiscoveryLogPrefix + ": " + webException.Message);

                // Only 401 and 403 count as a hit, since DiscoverAuthTypes needs the rejecting
                // reply's status and headers.
                if (webException.StatusCode != HttpStatusCode.Unauthorized && webException.StatusCode != HttpStatusCode.Forbidden)
                    return null;

                // With overrides on, or when the reply carries no response URI, the probed base
                // URL is kept as it is.
                if (UsingOverrides || webException.ResponseUri == null)
                {
                    return new Tuple<string, Uri, WebClientExceptionApi>(gridName, baseUrl, webException);
                }

                // Otherwise the base URL becomes whatever UrlAuthorityExtractor derives from the
                // URI the reply came from, which can differ from the probed URI after redirects.
                var urlAuthorityExtractor = new UrlAuthorityExtractor();
                baseUrl = urlAuthorityExtractor.Extract(webException.ResponseUri);

                return new Tuple<string, Uri, WebClientExceptionApi>(gridName, baseUrl, webException);
            }
            return null;
        }

        /// <summary>
        /// Returns the known-grid result when there is one; otherwise probes ServiceAddress once
        /// and keeps the reply only if it is a 401 or 403.
        /// </summary>
        private Tuple<string, Uri, WebClientExceptionApi> GetMostFriendly(string mailbox, string nameOfGrid)
        {
            var tpl = CheckForAlreadyKnownGrids(mailbox, nameOfGrid);
            if (tpl != null)
            {
                return tpl;
            }

            // Holds at most one candidate, since only one probe runs; the selection below still
            // prefers a 401 over a 403.
            var tasks = new ConcurrentBag<Tuple<string, Uri, WebClientExceptionApi>>();
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug($"{DiscoveryLogPrefix}: trying {ServiceAddress.Key}:{ServiceAddress.Value}...");
                }

                var discoveryUri = GetDiscoveryUri(ServiceAddress.Value, mailbox);
                _webClient.DownloadString(discoveryUri);
            }
            catch (WebClientExceptionApi webException)
            {
                if (log.IsDebugEnabled)
                    log.Debug(DiscoveryLogPrefix + ": " + ServiceAddress.Key + ":" + webException.Message);

                if (webException.StatusCode == HttpStatusCode.Unauthorized || webException.StatusCode == HttpStatusCode.Forbidden)
                {
                    if (log.IsDebugEnabled)
                        log.Debug($"found valid uri for user {ServiceAddress.Key}:{ServiceAddress.Value} (http code: {webException.StatusCode}");

                    // Same base-URL rule as in CheckForAlreadyKnownGrids.
                    if (UsingOverrides || webException.ResponseUri == null)
                    {
                        tasks.Add(new Tuple<string, Uri, WebClientExceptionApi>(ServiceAddress.Key, ServiceAddress.Value, webException));
                    }
                    else
                    {
                        var urlAuthorityExtractor = new UrlAuthorityExtractor();
                        var url = urlAuthorityExtractor.Extract(webException.ResponseUri);

                        tasks.Add(new Tuple<string, Uri, WebClientExceptionApi>(ServiceAddress.Key, url, webException));
                    }
                }
            }
            catch (Exception e)
            {
                // Any other failure, including a transport error with no HTTP response, is only
                // logged, so the method returns null and the caller reports ConnectFailed.
                if (log.IsDebugEnabled)
                    log.Debug($"{DiscoveryLogPrefix}: discovery for {ServiceAddress.Value} failed ", e);
            }

            // A 401 candidate is chosen before a 403 one; an empty bag yields null.
            var tuple = tasks.FirstOrDefault(tpl1 => tpl1.Item3.StatusCode == HttpStatusCode.Unauthorized);
            if (tuple == null)
            {
                tuple = tasks.FirstOrDefault(tpl1 => tpl1.Item3.StatusCode == HttpStatusCode.Forbidden);
            }
            return tuple;
        }

        /// <summary>
        /// Turns the 401/403 reply into auth methods. A 403 always throws, and a 401 with subcode
        /// NotFromValidIp throws NotFromValidIp. Any other 401 has its WWW-Authenticate schemes
        /// mapped to AuthMethod values.
        /// </summary>
        private IEnumerable<AuthMethod> DiscoverAuthTypes(WebClientExceptionApi ex)
        {
            List<AuthMethod> methods = new List<AuthMethod>();
            // The subcode is read through an MsoServiceWebException built from the reply's status
            // code and description.
            MsoServiceWebException serviceWebException = new MsoServiceWebException(ex.StatusCode, ex.StatusDescription, ex);
            if (serviceWebException.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                if (serviceWebException.Subcode == (int)ApiError.Unauthorized.Subcode.NotFromValidIp)
                {
                    throw new MsdAuthGlobalException(GlobalAuthStatus.NotFromValidIp);
                }
            }
            else if (serviceWebException.HttpStatusCode == HttpStatusCode.Forbidden)
            {
                // Subcode 6 maps to UserNotConfigured; any other 403 subcode maps to Forbidden.
                GlobalAuthStatus status = serviceWebException.Subcode == 6
                                              ? GlobalAuthStatus.UserNotConfigured
                                              : GlobalAuthStatus.Forbidden;

                throw new MsdAuthGlobalException(status);
            }

            // Only the first header whose key is exactly WWW-Authenticate, compared
            // case-sensitively, is parsed; the break after it ends the scan.
            if (ex.Headers != null)
            {
                foreach (string header in ex.Headers.Keys)
                {
                    if (header == "WWW-Authenticate")
                    {
                        var wwwAuthHeader = ex.Headers[header];

                        if (log.IsDebugEnabled)
                        {
                            log.Debug($"{DiscoveryLogPrefix}: Authentication header found: [{wwwAuthHeader}].");
                        }

                        // Example: the value BASIC-AD, SAML splits into two entries and yields
                        // BasicAd then SingleSignOn. Scheme names compare case-insensitively, and
                        // unknown schemes are skipped.
                        var authTypes = wwwAuthHeader.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var authType in authTypes)
                        {
                            // A limit of two parts keeps the scheme apart from everything after
                            // its first space, which Negotiate-WIA needs as its token; the empty
                            // piece left by the space after a comma is dropped.
                            var authTypeParts = authType.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                            if (authTypeParts.Length == 0)
                                continue;

                            var part = authTypeParts[0];
                            if (part.Equals("BASIC-CLOUD", StringComparison.InvariantCultureIgnoreCase))
                            {
                                methods.Add(new AuthMethod(AuthMethodType.BasicCloud));
                            }
                            else if (part.Equals("BASIC-AD", StringComparison.InvariantCultureIgnoreCase))
                            {
                                methods.Add(new AuthMethod(AuthMethodType.BasicAd));
                            }
                            else if (part.Equals("SAML", StringComparison.InvariantCultureIgnoreCase))
                            {
                                methods.Add(new AuthMethod(AuthMethodType.SingleSignOn));
                            }
                            else if (part.Equals("Negotiate-WIA", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // A Negotiate-WIA entry without a token throws, which
                                // DiscoverMsoServiceAddress reports as Failed.
                                if (authTypeParts.Length < 2)
                                {
                                    throw new ApplicationException("realm not found");
                                }

                                // SpnegoHelper.GetRealm reads the realm text from the token. An
                                // empty result, or one that trims to :0, is logged and adds no
                                // Integrated method, so other schemes can still succeed.
                                string realms = SpnegoHelper.GetRealm(authTypeParts[1]);
                                if (string.IsNullOrEmpty(realms) || realms.Trim() == ":0")
                                {
                                    if (log.IsErrorEnabled)
                                    {
                                        log.Error("DISCO: Integrated authentication is turned on, but EWS host is not configured.");
                                    }
                                }
                                else
                                {
                                    methods.Add(new AuthMethod(AuthMethodType.Integrated, realms));
                                }
                            }
                        }

                        break;
                    }
                }
            }

            // No recognised scheme, or no WWW-Authenticate header at all, ends discovery with
            // NoAuthenticationMethodsAvailable.
            if (methods == null || methods.Count == 0)
            {
                if (log.IsErrorEnabled)
                {
                    log.Error($"{DiscoveryLogPrefix}: Unable to find authentication header.");
                }

                throw new MsdAuthGlobalException(GlobalAuthStatus.NoAuthenticationMethodsAvailable);
            }

            if (log.IsDebugEnabled)
            {
                log.Debug($"{DiscoveryLogPrefix}: Auth methods discovered: {methods}.");
            }

            return methods;
        }

        /// <summary>
        /// Joins the grid base URI with the login path; because that path starts with a slash, only
        /// the scheme, host and port of gridUri are kept.
        /// </summary>
        private Uri GetDiscoveryUri(Uri gridUri, string mailbox)
        {
            var discoveryUrl = string.Format(DiscoveryUrl, mailbox, ApiHeaders.DefaultLoginClientId);

            return new Uri(gridUri, discoveryUrl);
        }

        /// <summary>
        /// True for a null or empty URL and for one that starts with any legacy prefix, ignoring
        /// case; in both cases the stored URL counts as needing re-discovery.
        /// </summary>
        public virtual bool IsLegacyDiscoveryUrl(string discoveryUrl)
        {
            if (string.IsNullOrEmpty(discoveryUrl))
            {
                if (log.IsDebugEnabled)
                    log.Debug(DiscoveryLogPrefix + ": empty discovery-url found. need to re-discover.");

                return true;
            }

            // This is a prefix match, so a legacy host followed by any path or query still counts.
            bool isLegacy = _legacyDiscoveryUrls.Any(u => discoveryUrl.StartsWith(u, true, CultureInfo.InvariantCulture));

            if (isLegacy)
            {
                if (log.IsDebugEnabled)
                    log.Debug(DiscoveryLogPrefix + ": legacy discovery-url found : " + discoveryUrl + ". Need to re-discover.");
            }

            return isLegacy;
        }
    }
}

/*
 * Gives the rest of the program one object for its calls to the cloud service. Each call builds a
 * request, sends it through the injected IRequester to a fixed resource path, and maps the
 * response into an info object that callers read. Federate and Login work differently: they call
 * MsoMcAuthServiceApi directly and synchronously, using the customer region and token from
 * Context. Most methods catch their own exceptions, log them, and return null or an info object
 * that holds the exception, so callers check the result rather than catching. Batch calls split
 * their input lists into groups of ten with SplitIntoGroups and send one request per group.
 */
namespace Api.Services.Frameworks.Communication
{
    using System;   
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Contracts.Requests;
    using Entities;
    using Infrastructure.Services.Extensions.Process;
    using Interfaces;
    using NServiceBus.Logging;
    using global::Evrania.Services.Windows.CloudClient.Api;
    using global::Evrania.Services.Windows.CloudClient.Api.Authentication;
    using global::Evrania.Services.Windows.CloudClient.Api.Exceptions;
    using global::Evrania.Services.Windows.Interfaces.Data.Authentication;

    public class CommunicationAgent : ICommunicationAgent 
    {
        #region Properties

        protected readonly ILog Log = LogManager.GetLogger(typeof(CommunicationAgent));

        /// <summary>
        /// Carries every swg/ and login/ request and the XML update request. It is set only by the
        /// constructor.
        /// </summary>
        private IRequester Requester { get; set; }

        /// <summary>
        /// Supplies Customer.RegionUri and Customer.Value to Federate and Login, and
        /// Update.RegionUri to GetUpdate.
        /// </summary>
        protected ContextData Context { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Neither argument is checked. A null requester only shows up on the first call, where the
        /// exception is caught and the call returns null.
        /// </summary>
        public CommunicationAgent(ContextData context, IRequester requester) 
        {
            Context = context;
            Requester = requester;
        }

        #endregion

        #region Subscriptions

        #region GetEndpointCertificateAsync

        /// <summary>
        /// Sends the caller's public key and expiry with this device's identifier, using request
        /// version 2. The returned PEM chain is then split into a leaf and its intermediates by
        /// TransformCertificate.
        /// </summary>
        public async Task<CertificateInfo> GetEndpointCertificateAsync(string publicKey, int expiry) 
        {
            try 
            {
                var request = new EndpointCertificateRequest
                {
                    DeviceIdentifier = CommunicationDevice.Identifier,
                    Version = 2,
                    PublicKey = publicKey,
                    Expiry = expiry
                };

                var response = await Requester.ExecuteRequestAsync<EndpointCertificateRequest, Contracts.Responses.EndpointCertificateResponse>("swg/get-endpoint-certificate", request, ResiliencePolicies.Default);

                // Returns null if the chain has no END marker. If no BEGIN marker follows the
                // leaf, Substring throws, and the catch below also turns that into null.
                return TransformCertificate(response.Certificate, response.Expiration);
            }
            catch (Exception ex) 
            {
                Log.Error($"GetEndpointCertificate - {ex.Message}");
                return null;
            }
        }

        #endregion

        #region GetDnsAddresses

        /// <summary>
        /// Sends no request body. When the response has no Addresses, the AddressInfo gets a null
        /// list, not an empty one.
        /// </summary>
        public async Task<AddressInfo> GetDnsAddressesAsync()
        {
            try
            {
                var response = await Requester.ExecuteRequestAsync<Contracts.Responses.DnsAddressesResponse>("swg/get-dns-servers", ResiliencePolicies.Default);

                var client = response.Client;
                var addresses = response.Addresses?.Select(a => new AddressData
                {
                    Host = a.Host,
                    Ip = a.Ip,
                    Priority = a.Priority
                }).ToList();

                return new AddressInfo(client, addresses);
            }
            catch (Exception ex)
            {
                Log.Error($"GetDnsAddresses - {ex.Message}");
                return null;
            }
        }

        #endregion

        #region GetEndpointPolicies

        /// <summary>
        /// GetBypass = true asks the service for bypass entries. Each entry is then sorted by which
        /// field it fills: an entry with both Host and Ip lands in both lists. A missing Bypass
        /// array gives two null lists.
        /// </summary>
        public async Task<PolicyInfo> GetEndpointPoliciesAsync()
        {
            try
            {
                var request = new EndpointPoliciesRequest
                {
                    GetBypass = true
                };

                var response = await Requester.ExecuteRequestAsync<EndpointPoliciesRequest, Contracts.Responses.EndpointPoliciesResponse>("swg/get-endpoint-policies", request, ResiliencePolicies.Default);

                var domains = response.Bypass?.Where(p => !string.IsNullOrEmpty(p.Host)).Select(p => p.Host).ToList();
                var ips = response.Bypass?.Where(p => !string.IsNullOrEmpty(p.Ip)).Select(p => p.Ip).ToList();
                var evraniaIps = response.EvraniaIps?.ToList();

                // Stamps the result with the UTC time of the fetch. SetStatusAsync later reports
                // polInfo.Updated as the policy update time.
                return new PolicyInfo(domains, ips, evraniaIps, DateTime.UtcNow);
            }
            catch (Exception ex) 
            { 
                Log.Error($"GetEndpointPolicies - {ex.Message}");
                return null;
            }
        }

        #endregion

        #region GetEndpointSettings

        /// <summary>
        /// Unlike the other calls, the resilience policy here comes from the caller.
        /// </summary>
        public async Task<SettingsInfo> GetEndpointSettingsAsync(ResiliencePolicies resilience)
        {
            try
            {
                var response = await Requester.ExecuteRequestAsync<Contracts.Responses.EndpointSettingsResponse>("swg/get-endpoint-settings", resilience);

                // Auto-update is switched off on a multi-user server even when the service enables
                // it. A missing Removal block yields a null hash and salt and zero iterations. A
                // missing LDAP property falls back to "mail", and an unknown direct-IP mode maps
                // to Disabled.
                return new SettingsInfo(response.EnableAutoUpdate && !ProcessExtensionsStatics.IsMultiUserServer(), 
                                        response.EnableUserAuthentication,
                                        response.EnableSessionAuthentication,
                                        response.EnforceUserAuthentication,
                                        response.AuthorisationHash,
                                        response.Removal?.Hash,
                                        response.Removal?.Salt,
                                        response.Removal?.Iterations ?? 0,
                                        response.EnableFileRemediation,
                                        response.EnableFileRemediationToasts,
                                        response.EnableUninstallPassword,
                                        response.EnableDeviceEnrollment,
                                        TransformDirectIpMode(response.DirectIpMode),
                                        response.AllowInternalIps,
                                        response.LdapEmailProperty ?? "mail",
                                        response.SilentUpdate);
            }
            catch (Exception ex)
            {
                Log.Error($"GetEndpointSettings - {ex.Message}");
                return null;
            }
        }

        #endregion

        #region GetEnrollmentCookiesAsync

        /// <summary>
        /// Sends the emails ten at a time, one multi-request per group, and appends the responses
        /// in group order. For example, 23 emails become three calls of 10, 10 and 3. If any group
        /// fails, all responses gathered so far are dropped and the method returns null. A null
        /// list throws inside the try and also gives null.
        /// </summary>
        public async Task<List<Contracts.Responses.EnrollmentCookieResponse>> GetEnrollmentCookiesAsync(List<string> emails)
        {
            try
            {
                var responses = new List<Contracts.Responses.EnrollmentCookieResponse>();
                var groups = SplitIntoGroups(emails, 10);

                Log.Debug($"GetEnrollmentCookiesAsync - [Email Count = {emails.Count}] [Groups = {groups.Count}]");
                
                foreach (var group in groups)
                {
                    var requests = new List<EnrollmentCookieRequest>();
                    foreach (var email in group)
                    {
                        requests.Add(new EnrollmentCookieRequest { Email = email });
                    } 

                    responses.AddRange(await Requester.ExecuteMultiRequestAsync<EnrollmentCookieRequest, Contracts.Responses.EnrollmentCookieResponse>("swg/get-user-cookie", requests, ResiliencePolicies.Default));
                }
                return responses;
            }
            catch (Exception ex)
            {
                Log.Error($"GetEnrollmentCookiesAsync - {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Groups by integer division of each item's index: with size 10, indices 0 to 9 get key 0
        /// and 10 to 19 get key 1. So 23 items give groups of 10, 10 and 3. GroupBy keeps keys in
        /// first-seen order, so items stay in their original order. An empty list gives an empty
        /// result. A group size of zero divides by zero once the list is non-empty.
        /// </summary>
        public List<List<T>> SplitIntoGroups<T>(List<T> listToGroupify, int groupSize)
        {
            return listToGroupify.Select((x, i) => new { Index = i, Value = x })
                .GroupBy(x => x.Index / groupSize)
                .Select(x => x.Select(v => v.Value).ToList())
                .ToList();
        }

        #endregion

        #region SetStatus

        /// <summary>
        /// Reports this device's overall state, plus one entry per user, in a single set-status
        /// request.
        /// </summary>
        public async Task<StatusInfo> SetStatusAsync(ProtectionStates protection, DispositionInfo mainDisposition, DispositionInfo[] allDispositions, PolicyInfo polInfo, ProductInfo prodInfo, CertificateInfo certInfo, SettingsInfo setInfo, bool dnsServerAvailable)
        {
            try 
            {
                var nic = CommunicationExtensions.GetNicInfo();

                // mainDisposition, polInfo, prodInfo and allDispositions are dereferenced
                // directly, so a null one throws here and the method returns null. The times use
                // the "s" pattern (yyyy-MM-ddTHH:mm:ss) with a literal Z appended, whatever the
                // DateTime's Kind. CertificateOk is false when there is no certificate. PolicyOk
                // is true when either bypass list exists. When overall protection is None, each
                // user's own protection is reported instead.
                var request = new EndpointStatusRequest 
                { 
                    DeviceIdentifier = CommunicationDevice.Identifier, 
                    DeviceName = CommunicationDevice.Name, 
                    Status = TransformProtection(protection), 
                    Disposition = new EndpointStatusRequestDispositionData
                    {
                        UserName = mainDisposition.Name ?? string.Empty,
                        Type = TransformDisposition(mainDisposition.State),
                        Count = mainDisposition.Count,
                    },
                    PolicyUpdated = $"{polInfo.Updated:s}Z", 
                    ProductUpdated = $"{prodInfo.Updated:s}Z", 
                    ProductVersion = prodInfo.Version, 
                    OperatingSystemPlatform = CommunicationExtensions.GetOperatingSystemName(), 
                    OperatingSystemVersion = CommunicationExtensions.GetOperatingSystemVersion(Environment.OSVersion), 
                    OperatingSystemArchitecture = System.Environment.Is64BitOperatingSystem ? "64 bit" : "32 bit", 
                    IpAddress = CommunicationExtensions.GetNicInfo().Ipv4Address, 
                    NetworkDomain = Environment.UserDomainName,
                    ProtectedDeviceDetails = new EndpointStatusProtectedDeviceDetailData
                    {
                        AntiTamper = !string.IsNullOrEmpty(setInfo?.RemovalHash) == true,
                        CertificateOk = certInfo?.IsExpired() == false,
                        PolicyOk = polInfo?.DomainBypasses != null || polInfo?.IpBypasses != null,
                        DnsServerAvailable = dnsServerAvailable,
                        Ipv4Mask = nic.Ipv4Mask,
                        InstalledRam = CommunicationDevice.InstalledRam,
                        PenTouchStatus = CommunicationDevice.PenTouchStatus,
                        PhysicalAddress = nic.PhysicalAddress,
                        PrimaryGateway = nic.PrimaryGateway,
                        ProcessorInfo = CommunicationDevice.ProcessorInfo,
                        WindowsBuild = $"{CommunicationDevice.WindowsBuild} - {CommunicationDevice.WindowsVersion}",
                        WindowsEdition = CommunicationDevice.WindowsEdition,
                        WindowsInstallDate = CommunicationDevice.WindowsInstallDate,
                        WindowsProductId = CommunicationDevice.WindowsProductId,
                        WindowsSystemModel = CommunicationDevice.WindowsSystemModel
                    },
                    UserDetails = allDispositions.Select(d => new EndpointStatusUserLists
                    {
                        UserName = d.Name ?? string.Empty,
                        Type = TransformDisposition(d.State),
                        Status = TransformProtection(protection == ProtectionStates.None ? d.Protection : protection),
                        UId = d.SecureId
                    }).ToArray()
                };

                var response = await Requester.ExecuteRequestAsync<EndpointStatusRequest, Contracts.Responses.EndpointStatusResponse>("swg/set-status", request, ResiliencePolicies.Default);

                // Only the response's Result is kept.
                return new StatusInfo(response.Result);
            }
            catch (Exception ex) 
            { 
                Log.Error($"SetStatus - {ex.Message}");
                return null;
            }
        }

        #endregion

        #region UploadLogAsync

        /// <summary>
        /// A missing file does not return null: it returns a LogInfo carrying an exception. Success
        /// returns an empty LogInfo.
        /// </summary>
        public async Task<LogInfo> UploadLogAsync(string path)
        {
            try 
            {
                if (!File.Exists(path)) 
                {
                    const string error = "The compressed log is missing.";
                    Log.Error($"UploadLog - {error}");
                    return new LogInfo(new ArgumentNullException("The compressed log is missing"));
                }

                // The file name, size and hash are sent as metadata alongside the raw bytes.
                var request = new UploadLogFileRequest
                {
                    Description = $"Uploaded by {CommunicationDevice.Name}",
                    FileName = Path.GetFileName(path),
                    FileSize = new FileInfo(path).Length,
                    Hash = CommunicationExtensions.GetFileHash(path)  
                };

                // Reads the whole file into memory. It is sent as an octet-stream body with the
                // default retry policy but the maximum timeout. The response is not inspected.
                byte[] bytes = File.ReadAllBytes(path);
                await Requester.ExecuteRequestAsync<UploadLogFileRequest, Contracts.Responses.UploadLogFileResponse>("swg/log-upload", request, bytes, new ResiliencePolicies(RetryPolicies.Default, TimeoutPolicies.Maximum), "application/octet-stream");
                    
                return new LogInfo();
            }
            catch (Exception ex) 
            { 
                Log.Error($"UploadLog - {ex.Message}");
                return new LogInfo(ex);
            }
        }

        #endregion

        #region DiscoverUserAsync

        /// <summary>
        /// Asks the discovery endpoint which region and sign-in methods apply to an email address.
        /// On failure it returns a DiscoveryInfo holding the exception, whereas
        /// DiscoverCustomerAsync returns null.
        /// </summary>
        public async Task<DiscoveryInfo> DiscoverUserAsync(string emailAddress)
        {
            try
            {
                var request = new DiscoverAuthenticationRequest { EmailAddress = emailAddress };

                var response = await Requester.ExecuteRequestAsync<DiscoverAuthenticationRequest, Contracts.Responses.DiscoverAuthenticationResponse>("login/discover-authentication", request, ResiliencePolicies.Default);

                // Region code and host are null when the response has no Region. The method list
                // is null when the service sends none.
                return new DiscoveryInfo(response.Region?.Code,
                                         response.Region?.ApiHost,
                                         response.EmailAddress,
                                         TransformMethods(response.AuthenticationMethods));
            }
            catch (Exception ex)
            {
                Log.Error($"DiscoverUser - {ex.Message}");
                return new DiscoveryInfo(ex);
            }
        }

        #endregion

        #region DiscoverCustomerAsync

        /// <summary>
        /// Uses the same discovery endpoint as DiscoverUserAsync, keyed by customer token instead
        /// of email, and keeps only the region code and host.
        /// </summary>
        public async Task<DiscoveryInfo> DiscoverCustomerAsync(string customerToken)
        {
            try
            {
                var request = new DiscoverAuthenticationRequest { CustomerToken = customerToken };

                var response = await Requester.ExecuteRequestAsync<DiscoverAuthenticationRequest, Contracts.Responses.DiscoverAuthenticationResponse>("login/discover-authentication", request, ResiliencePolicies.Default);

                return new DiscoveryInfo(response.Region?.Code, response.Region?.ApiHost);
            }
            catch (Exception ex)
            {
                Log.Error($"DiscoverCustomer - {ex.Message}");
                return null;
            }
        }

        #endregion

        #region GetRemediationHashes

        /// <summary>
        /// Builds one request per group of ten usernames and sets IncludeAll only on the first. For
        /// example, 25 names give three requests, and only the first has IncludeAll = true. An
        /// empty list yields no requests at all. A null list throws, and this is not caught by
        /// GetRemediationHashes.
        /// </summary>
        public List<RemediationHashRequest> GetRequestGroupsForUsernames(List<string> usernames)
        {
            var usernameGroups = SplitIntoGroups(usernames, 10);

            bool firstIteration = true;
            var requests = new List<RemediationHashRequest>();

            foreach (var usernameGroup in usernameGroups)
            {
                requests.Add(new RemediationHashRequest
                {
                    Users = usernameGroup.ToArray(),
                    IncludeAll = firstIteration
                });

                firstIteration = false;
            }

            return requests;
        }

        /// <summary>
        /// Each group is sent and caught on its own, so a failed group is logged and skipped while
        /// later groups still run.
        /// </summary>
        public async Task<List<Contracts.Responses.RemediationHashResponse>> GetRemediationHashes(List<string> usernames)
        {
            var requests = GetRequestGroupsForUsernames(usernames);
            var responses = new List<Contracts.Responses.RemediationHashResponse>();

            foreach (var request in requests)
            {
                try
                {
                    responses.Add(await Requester.ExecuteRequestAsync<RemediationHashRequest, Contracts.Responses.RemediationHashResponse>("swg/get-remediation-hashes", request, ResiliencePolicies.Default));
                }
                catch (Exception ex)
                {
                    Log.Error($"GetRemediationHashes - {ex.Message}");
                }
            }

            // The list can be shorter than the number of groups sent, and it does not record which
            // group was dropped.
            return responses;
        }

        #endregion

        #region ReportRemediationResult

        /// <summary>
        /// Packs the results into requests of ten users each. Every user's result entries are
        /// copied, and the Result value is sent as its ToString text. A user whose Results is null
        /// throws here, before anything is sent.
        /// </summary>
        public List<RemediationResultRequest> GetRequestGroupsForResults(string machineName, List<UserRemediationResult> results, int groupSize)
        {
            var userGroups = SplitIntoGroups(results, 10);

            var requests = new List<RemediationResultRequest>();

            foreach (var userGroup in userGroups)
            {
                var userResults = new List<RemediationUserResult>();

                foreach (var user in userGroup)
                {
                    var remResults = new List<RemediationResult>();

                    foreach (var remResult in user.Results)
                    {
                        remResults.Add(new RemediationResult
                        {
                            Hash = remResult.Hash,
                            HashType = remResult.HashType,
                            Result = remResult.Result.ToString(),
                            RemediatedFrom = remResult.RemediatedFrom,
                            FileName = remResult.FileName,
                            RemediatedOn = remResult.RemediatedOn,
                            Incident = remResult.Incident
                        });
                    }

                    userResults.Add(new RemediationUserResult
                    {
                        User = user.Username,
                        Results = remResults.ToArray()
                    });
                }

                requests.Add(new RemediationResultRequest
                {
                    MachineName = machineName,
                    UserResults = userResults.ToArray()
                });
            }

            return requests;
        }


        /// <summary>
        /// One ResultInfo is added per group in request order. A failed group records the results
        /// of that group's users only.
        /// </summary>
        public async Task<List<ResultInfo>> ReportRemediationResult(string machineName, List<UserRemediationResult> results)
        {
            // A null results list throws on Count before any request and is not caught.
            var requests = GetRequestGroupsForResults(machineName, results, results.Count);

            var resultInfos = new List<ResultInfo>();

            foreach (var request in requests)
            {
                try
                {
                    await Requester.ExecuteRequestAsync<RemediationResultRequest, Contracts.Responses.RemediationResultResponse>("swg/report-remediation-results", request, ResiliencePolicies.Default);
                    resultInfos.Add(new ResultInfo());
                }
                catch (Exception ex)
                {
                    Log.Error($"ReportRemediationResult - {ex.Message}");
                    // Finds the failed group's inputs by matching usernames against the request's
                    // users. If a username appears in two groups, a failure in either group
                    // returns that user's entries from both.
                    resultInfos.Add(new ResultInfo(results.Where(r => request.UserResults.Any(u => u.User == r.Username)).ToList(), ex));
                }
            }

            return resultInfos;
        }

        #endregion

        #endregion

        #region Operations

        #region Federate

        /// <summary>
        /// Creates a fresh auth service for each call and looks up single sign-on data for the
        /// email in the customer's region. It returns the identity-provider URL and the expected
        /// redirect, or a FederationInfo holding the exception, which is logged as a warning.
        /// </summary>
        public FederationInfo Federate(string secureIdent, string emailAddress)
        {
            var service = new MsoMcAuthServiceApi();
            try
            {
                var data = service.GetSsoData(new Uri(Context.Customer.RegionUri), emailAddress);
                return new FederationInfo(data.IdpUrl, data.ExpectedRedirect);
            }
            catch (Exception ex)
            {
                Log.Warn($"Federate - {ex.Message}", ex);
                return new FederationInfo(ex);
            }
        }

        #endregion

        #region Login

        /// <summary>
        /// The customer token is always sent. Single sign-on sends the SAML key in place of the
        /// password, and the verification code is added only when one is given.
        /// </summary>
        public LoginInfo Login(string secureIdent, string emailAddress, string password, string key, LoginMethods method, string token, string twofactorCode)
        {
            var service = new MsoMcAuthServiceApi();

            var infoParams = new NameValueCollection
            {
                ["customerToken"] = Context.Customer.Value
            };

            if (method == LoginMethods.SingleSignOn) 
            {
                infoParams.Add("samlKey", key);
            }
            else 
            {
                infoParams.Add("password", password);
            }

            if (!string.IsNullOrEmpty(twofactorCode)) 
            {
                infoParams.Add("verificationCode", twofactorCode);
            }
            try 
            {
                // The cast relies on LoginMethods and AuthMethodType having matching numeric
                // values.
                var result = service.Authenticate(new Uri(Context.Customer.RegionUri), emailAddress, (AuthMethodType)method, infoParams, null, null, token, null);
                // The session opened by Authenticate is logged out straight away. Only its
                // ApiBinding is passed on in the LoginInfo.
                service.Logout(result.ApiBinding);

                return new LoginInfo(result.ApiBinding);
            }
            catch (TwoStepAuthenticationException es)
            {
                Log.Warn($"Login - 2FA {es.Message}");
                return new LoginInfo(es);
            }
            catch (MsdAuthMethodException ex) 
            {
                Log.Warn($"Login - {ex.Method.Type} - {ex.Method.AuthStatus}: {ex.Message}", ex);
                return new LoginInfo(ex);
            }
            catch (Exception ex) 
            {
                Log.Warn($"Login - {ex.Message}", ex);
                return new LoginInfo(ex);
            }
        }

        #endregion

        #region ResolveUserAsync

        /// <summary>
        /// Returns the email as the service echoes it, with its resolution state. Any failure gives
        /// null.
        /// </summary>
        public async Task<ResolveInfo> ResolveUserAsync(string emailAddress) 
        {
            try 
            {
                var request = new ResolveUserRequest {EmailAddress = emailAddress};

                var response = await Requester.ExecuteRequestAsync<ResolveUserRequest, Contracts.Responses.ResolveUserResponse>("swg/resolve-user", request, ResiliencePolicies.Default);

                return new ResolveInfo(response.EmailAddress, TransformResolution(response.Status));
            }
            catch (Exception ex) 
            { 
                Log.Error($"ResolveUser - {ex.Message}");
                return null;
            }
        }

        #endregion

        #region GetUpdate

        /// <summary>
        /// Fetches the XML update descriptor for this product from the update region,
        /// synchronously.
        /// </summary>
        public UpdateInfo GetUpdate() 
        {
            try 
            { 
                var resource = $"{Context.Update.RegionUri}/update/descriptor/{ApiHeaders.ProductCode}/latest/";

                // Picks the first descriptor for this product whose bitness matches the OS: X64 on
                // a 64-bit OS and X32 on a 32-bit one. If none matches, the method returns
                // null, the same as on an error.
                var response = Requester.ExecuteXmlRequest<Contracts.Responses.UpdateResponse>(resource).Updates.FirstOrDefault(u => u.Product.Code == ApiHeaders.ProductCode && u.Product.Bitness == (System.Environment.Is64BitOperatingSystem ? Contracts.Responses.UpdateResponseProductData.Architecture.X64 : Contracts.Responses.UpdateResponseProductData.Architecture.X32));

                // A null Updates collection throws and is caught below, so the caller sees null
                // either way.
                if (response == null)
                {
                    return null;
                }
                // Passes on the version, file name, SHA-256 hash and download URL of the matching
                // descriptor.
                return new UpdateInfo(response.Product.Version,
                                      response.File.FileName,
                                      response.File.FileHashSha256,
                                      response.Download.Url);
            }
            catch (Exception ex) 
            { 
                Log.Error($"GetUpdate - {ex.Message}");
                return null;
            }
        }

        #endregion

        #endregion

        #region Helpers

        /// <summary>
        /// Initializing is reported as "unprotected". None, and any state not listed, become an
        /// empty string.
        /// </summary>
        private string TransformProtection(ProtectionStates protection)
        {
            switch (protection)
            {
                case ProtectionStates.Protected: 
                    return "protected";
                case ProtectionStates.Unprotected:
                case ProtectionStates.Initializing:
                    return "unprotected";
                case ProtectionStates.Disabled: 
                    return "disabled";
            }

            return string.Empty;
        }

        /// <summary>
        /// Explicit sign-in maps to "authenticated" and resolved domain users to "domain_ad".
        /// Anything unlisted falls back to "none".
        /// </summary>
        private string TransformDisposition(DispositionStates disposition)
        {
            switch (disposition)
            {
                case DispositionStates.Anonymous:
                    return "anonymous";
                case DispositionStates.Explicit:
                    return "authenticated";
                case DispositionStates.ImplicitResolved: 
                    return "domain_ad";
                case DispositionStates.ImplicitNotFound: 
                    return "domain_unknown";
                case DispositionStates.Local: 
                    return "local";
                case DispositionStates.Multiple: 
                    return "multi";
                case DispositionStates.None: 
                    return "none";
            }

            return "none";
        }

        /// <summary>
        /// Splits a PEM bundle. Public is everything up to and including the first END marker and
        /// its newline. Intermediates is everything from the next BEGIN marker to the end. The
        /// markers must end in a bare "\n", so a chain using CRLF line endings finds no match and
        /// yields null.
        /// </summary>
        private CertificateInfo TransformCertificate(string certificate, string expiration)
        {
            var position = certificate.IndexOf("-----END CERTIFICATE-----\n", StringComparison.Ordinal);
            if (position < 0) 
            {
                return null;
            }

            position += "-----END CERTIFICATE-----\n".Length;
            var publicLeaf = certificate.Substring(0, position);

            // When nothing follows the leaf, start is -1 and Substring throws. The caller catches
            // this and returns null.
            var start = certificate.IndexOf("-----BEGIN CERTIFICATE-----\n", position, StringComparison.Ordinal);
            var intermediates = certificate.Substring(start);

            // Parses with the invariant culture and adjusts to UTC. An unparsable string throws to
            // the caller.
            var datetime = DateTime.Parse(expiration, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);

            return new CertificateInfo
            {
                Public = publicLeaf,
                Intermediates = intermediates,
                Expiration = datetime
            };
        }

        /// <summary>
        /// Matching is case-insensitive. Unrecognised names and "Negotiate-WIA" are dropped, so the
        /// result can be empty even when the input is not. A null array gives null, while a null
        /// element inside the array throws.
        /// </summary>
        private List<LoginMethods> TransformMethods(string[] methods)
        {
            if (methods == null) 
            {
                return null;
            }

            var result = new List<LoginMethods>();

            foreach (var method in methods)
            {
                if (method.Equals("BASIC-CLOUD", StringComparison.InvariantCultureIgnoreCase))
                {
                    result.Add(LoginMethods.BasicCloud);
                }
                else if (method.Equals("BASIC-AD", StringComparison.InvariantCultureIgnoreCase))
                {
                    result.Add(LoginMethods.BasicAd);
                }
                else if (method.Equals("SAML", StringComparison.InvariantCultureIgnoreCase))
                {
                    result.Add(LoginMethods.SingleSignOn);
                }
                else if (method.Equals("Negotiate-WIA", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Negotiate-WIA is not supported and is ignored
                }
            }

            return result;
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Any other status, including null, counts as
        /// NotFound.
        /// </summary>
        private ResolutionStates TransformResolution(string status)
        {
            switch (status)
            {
                case "resolved_ad": return ResolutionStates.Resolved;
                case "not_found": return ResolutionStates.NotFound;
            }

            return ResolutionStates.NotFound;
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Null or unknown modes fall back to Disabled.
        /// </summary>
        private DirectIpModeEnum TransformDirectIpMode(string mode)
        {
            switch (mode)
            {
                case "enabled": return DirectIpModeEnum.Enabled;
                case "disabled": return DirectIpModeEnum.Disabled;
                case "monitored": return DirectIpModeEnum.Monitored;
            }

            return DirectIpModeEnum.Disabled;
        }

        #endregion
    }
}

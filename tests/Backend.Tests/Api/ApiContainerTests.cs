using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Api.Messages.Events;
using Api.Services.Entities;
using Api.Services.Frameworks.Communication;
using Api.Services.Frameworks.Directory;
using Backend.Tests.Infrastructure;
using Quartz;
using Xunit;

namespace Backend.Tests.ApiServices
{
    /// <summary>
    /// xUnit gives every class in the "Api" collection the one ApiFixture instance and runs their
    /// tests one after another, not in parallel.
    /// </summary>
    [Collection("Api")]
    public class ApiContainerTests
    {
        private readonly ApiFixture fixture;

        public ApiContainerTests(ApiFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// This is the provider's live data, so reads see the Api's current state and writes change
        /// it for every later test.
        /// </summary>
        private CommunicationData Data => fixture.Communication.Data;

        /// <summary>
        /// Fails with a message naming the type and endpoint if nothing arrives in time, then
        /// returns the newest such message. That message may have been received before this test
        /// began.
        /// </summary>
        private static T Received<T>(string endpoint) where T : class
        {
            Assert.True(Wait.Until(() => AnyMessageHandler.Has(endpoint, typeof(T))), $"{typeof(T).Name} did not reach {endpoint}");
            return AnyMessageHandler.Last<T>(endpoint);
        }

        [Fact]
        public void The_customer_is_discovered_and_dns_is_told()
        {
            Assert.True(Wait.Until(() => Data.Context.Customer.State == ContextStates.Valid));
            Assert.Equal("LOC", Data.Context.Customer.RegionCode);
            Assert.Equal("http://127.0.0.1:5189", Data.Context.Customer.RegionUri);
            Assert.True(Received<ContextUpdated>("Evrania.Dns").Customer.IsValid);
            Assert.Contains("http://127.0.0.1:5189", Received<DiscoveryUpdated>("Evrania.Dns").Discovery.Regions);
        }

        [Fact]
        public void Dns_servers_policies_and_settings_are_fetched_and_sent_on()
        {
            var addresses = Received<AddressUpdated>("Evrania.Dns").Address.Addresses;
            // Ordering by Priority makes the check independent of the order in which the servers
            // were listed.
            Assert.Equal(new[] { "127.0.0.53", "127.0.0.54" }, addresses.OrderBy(a => a.Priority).Select(a => a.Ip));

            var policy = Received<PolicyUpdated>("Evrania.Dns").Policy;
            Assert.Contains("intranet.local", policy.DomainBypasses);
            Assert.Contains("192.0.2.10", policy.IpBypasses);
            Assert.Contains("198.51.100.53", policy.EvraniaIps);
            // The return value is unused; the check is the assertion inside Received that the
            // policy also reached the user's frontend.
            Received<PolicyUpdated>(ApiFixture.Frontend);

            // The cached settings go out at start; the fetched ones follow.
            foreach (var endpoint in new[] { "Evrania.Dns", "Evrania.Deployment", ApiFixture.Frontend })
                Assert.True(Wait.Until(() => AnyMessageHandler.Received.Any(r => r.Endpoint == endpoint && r.Message is SettingsUpdated updated
                    && updated.Settings.EnableUserAuthorisation && updated.Settings.DirectIpMode == global::Api.Messages.Events.DirectIpModeEnum.Monitored)), $"the fetched settings did not reach {endpoint}");

            // The anti-tamper password is kept as the hash the server computed from it.
            Assert.Equal(CommunicationExtensions.GetAuthorisationHash("tamper-secret"), Data.Settings.AuthorisationHash);
        }

        [Fact]
        public void The_endpoint_certificate_is_issued_for_its_own_key_and_renewed_when_due()
        {
            var certificate = Received<CertificateUpdated>("Evrania.Dns").CertInfo;
            // The public part is PEM text, which X509Certificate2 parses from its ASCII bytes.
            var issued = new X509Certificate2(Encoding.ASCII.GetBytes(certificate.Public));
            // The certificate carries the region code and the device identifier in two extensions,
            // read here by their OIDs.
            Assert.Equal("LOC", CommunicationExtensions.GetCertificateExtension(certificate.Public, "2.5.29.980"));
            Assert.Equal(CommunicationDevice.Identifier, CommunicationExtensions.GetCertificateExtension(certificate.Public, "2.5.29.982"));
            Assert.Contains(certificate.Authority, a => a.Contains("BEGIN CERTIFICATE"));
            Assert.Contains("BEGIN RSA PRIVATE KEY", certificate.PrivateKey);
            // Linking the issuer of the issued certificate to the intermediate's subject shows the
            // chain sent with the certificate is the one that signed it.
            Assert.Contains(new X509Certificate2(Encoding.ASCII.GetBytes(certificate.Intermediates)).Subject, issued.Issuer);

            Assert.True(Wait.Until(() => Data.Certificate?.Public != null));
            var first = Data.Certificate.Public;
            // Moving expiry to ten minutes away must count as due for renewal. Triggering the job
            // by key runs the check now instead of at its scheduled time.
            Data.Certificate.Expiration = DateTime.UtcNow.AddMinutes(10);
            fixture.Api.Scheduler.TriggerJob(new JobKey("EndpointCertificateTask")).Wait();
            // TriggerJob's task only schedules the run, so the renewal is awaited by polling for a
            // changed public certificate.
            Assert.True(Wait.Until(() => Data.Certificate.Public != first), "a certificate due to expire was not renewed");
        }

        [Fact]
        public void The_endpoint_status_is_reported()
        {
            Assert.True(Wait.Until(() => File.Exists(ApiFixture.Received("status.json"))));
            var status = File.ReadAllText(ApiFixture.Received("status.json"));
            // The exact substring relies on compact JSON with no spaces between key and value.
            Assert.Contains($"\"deviceId\":\"{CommunicationDevice.Identifier}\"", status);
            Assert.Contains($"\"deviceName\":\"{System.Environment.MachineName}\"", status);
        }

        private class AzureJoined : IDirectoryExtensions
        {
            public string GetAzureEmailAddress(uint sessionIdentifier) => "alice@example.com";
            public string GetADEmailAddress(string securityIdentifier, string username, string ldapEmailProperty) => null;
            public bool IsDomainJoined() => false;
            public bool IsDomainReachable() => false;
        }

        [Fact]
        public async Task Sessions_are_found_and_a_user_known_to_the_directory_is_resolved()
        {
            // The session list and the identity sent to Dns use the current account's name, as
            // WindowsIdentity gives it.
            Assert.True(Wait.Until(() => Data.Context.Session.Sessions.Any()), "no session was found");
            var user = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            Assert.True(Wait.Until(() => AnyMessageHandler.Received.Any(r => r.Endpoint == "Evrania.Dns" && r.Message is PrincipalUpdated updated && updated.Principal.Identities.Any(i => i.LocalUserName == user))), "the session's identity was not sent to Dns");

            // The machine here is joined to no directory; one that is gives the session's address.
            fixture.Communication.Initialise(null, new AzureJoined());
            // Installing the fake first means this validation and every later one use it,
            // including in other tests.
            await fixture.Provider.ValidateIdentityAsync(null, true);

            var session = Data.Context.Session.Sessions.First();
            Assert.Equal(ContextStates.Valid, session.ContextState);
            Assert.Equal("alice@example.com", session.RemoteEmailAddress);
            // Context validation is only required to finish without throwing once the session
            // carries an email address.
            await fixture.Provider.ValidateContextAsync();
        }

        [Fact]
        public void A_newer_update_is_announced()
        {
            // The installed version is the one the Deployment container reports.
            fixture.Provider.UpdateEndpointProduct("1.0.0.0", DateTime.UtcNow);
            fixture.Api.Scheduler.TriggerJob(new JobKey("EndpointUpdateTask")).Wait();

            foreach (var endpoint in new[] { "Evrania.Deployment", ApiFixture.Frontend })
            {
                var update = Received<NewUpdateAvailable>(endpoint).Info;
                Assert.Equal("99.1.0.0", update.Version);
                Assert.Equal("http://127.0.0.1:5189/update/files/EvraniaAgent-99.1.0.0.msi", update.DownloadUrl);
                // The expected hash is lowercase hex SHA-256 of the installer text: BitConverter
                // gives pairs such as "AB-CD", which become "abcd" once dashes are removed and
                // letters lowered.
                using (var sha = SHA256.Create())
                    Assert.Equal(BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("agent installer 99.1.0.0"))).Replace("-", "").ToLowerInvariant(), update.FileHashSha256);
            }

            // A version of two parts is read as its four-part form.
            Assert.Equal(new Version(99, 2, 0, 0), new UpdateInfo(new Version("99.2"), "EvraniaAgent-99.2.msi", "", "").Version);
        }

        [Fact]
        public async Task Enrolment_cookies_are_fetched_for_resolved_users()
        {
            // Identity, then context, then cookies: the cookies are fetched only for users the
            // first two steps resolved.
            fixture.Communication.Initialise(null, new AzureJoined());
            await fixture.Provider.ValidateIdentityAsync(null, true);
            await fixture.Provider.ValidateContextAsync();
            await fixture.Provider.RetrieveEnrollmentCookiesAsync();

            Assert.True(Wait.Until(() => AnyMessageHandler.Received.Any(r => r.Endpoint == "Evrania.Deployment" && r.Message is EnrollmentCookieReceived received && received.UserCookies.ContainsKey("alice@example.com"))));
            // Received spans all tests, so the newest message holding alice's cookie is taken.
            var cookie = AnyMessageHandler.Received.Select(r => r.Message).OfType<EnrollmentCookieReceived>().Last(r => r.UserCookies.ContainsKey("alice@example.com")).UserCookies["alice@example.com"];
            Assert.Equal("EvraniaEnrolment", cookie.Name);
            Assert.Equal(".evrania.com", cookie.Domain);
        }

        [Fact]
        public async Task A_server_that_refuses_marks_the_customer_invalid_and_the_local_overrides_apply()
        {
            Assert.True(Wait.Until(() => Data.Context.Customer.State == ContextStates.Valid));
            // The token and DirectIP mode are saved so the customer can be restored and the mode
            // compared after the refusal.
            var token = Data.Context.Customer.Value;
            var directIp = Data.Settings.DirectIpMode;
            try
            {
                Data.Context.Customer.Value = "revoked-token";
                // Awaiting the update means the Api has already handled the refusal, so the state
                // can be checked at once without polling.
                await fixture.Provider.UpdateEndpointSettingsAsync(new ResiliencePolicies(0, 5));

                Assert.Equal(ContextStates.Invalid, Data.Context.Customer.State);
                // No local override is set here, so the DirectIP mode the cloud gave is kept.
                Assert.Equal(directIp, Data.Settings.DirectIpMode);
                Assert.True(Wait.Until(() => AnyMessageHandler.Received.Any(r => r.Endpoint == "Evrania.Dns" && r.Message is ContextUpdated updated && !updated.Customer.IsValid)), "Dns was not told the customer is invalid");
                Received<LocalOverrideSettingsUpdated>("Evrania.Dns");
                Received<LocalOverrideSettingsUpdated>(ApiFixture.Frontend);
            }
            finally
            {
                // Restoring in finally keeps a valid token for the other tests even if an
                // assertion above fails.
                Data.Context.Customer.Value = token;
            }

            // The next context validation reads the token file again and discovers the customer.
            await fixture.Provider.ValidateContextAsync();
            // No waiting is needed: the awaited validation has already rediscovered the customer.
            Assert.Equal(ContextStates.Valid, Data.Context.Customer.State);
        }
    }
}

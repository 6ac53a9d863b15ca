using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Api.Messages.Actions;
using Api.Messages.Events;
using Api.Messages.Requests;
using Api.Messages.Responses;
using Api.Services.Entities;
using Api.Services.Frameworks.Directory;
using Backend.Tests.Infrastructure;
using Deployment.Messages.Events;
using Dns.Messages.Actions;
using NServiceBus;
using Supervisor.Messages.Events;
using Xunit;
using ServiceProtection = Api.Services.Entities.ProtectionStates;

namespace Backend.Tests.ApiServices
{
    /// <summary>The requests, actions and events other endpoints send the running Evrania.Api endpoint.</summary>
    [Collection("Api")]
    public class ApiRequestTests
    {
        private readonly ApiFixture fixture;

        public ApiRequestTests(ApiFixture fixture)
        {
            this.fixture = fixture;
            // xUnit builds this class once per test, so every test first waits until the shared
            // Api has a valid customer.
            Assert.True(Wait.Until(() => Data.Context.Customer.State == ContextStates.Valid));
        }

        private CommunicationData Data => fixture.Communication.Data;

        /// <summary>
        /// This is the last receiver, the user's frontend; replies to what it sends are recorded
        /// under ApiFixture.Frontend.
        /// </summary>
        private IMessageSession Frontend => fixture.UserFrontend.MessageBus;

        /// <summary>Sends to the Api and waits for the first matching message at the endpoint that results from it.</summary>
        private static async Task<T> Exchange<T>(IMessageSession sender, Func<IMessageSession, Task> send, string endpoint, Func<T, bool> match = null) where T : class
        {
            // Taking the count before sending keeps older messages of the same type, from this or
            // other tests, out of the search.
            var before = AnyMessageHandler.Received.Count;
            await send(sender);
            T found = null;
            // The assignment inside the condition keeps the message found by the successful poll.
            // A null match accepts the first T after the mark; otherwise the first one the match
            // accepts is taken.
            Assert.True(Wait.Until(() => (found = AnyMessageHandler.Received.Skip(before).Where(r => r.Endpoint == endpoint).Select(r => r.Message).OfType<T>().FirstOrDefault(m => match == null || match(m))) != null),
                $"no {typeof(T).Name} reached {endpoint}");
            return found;
        }

        private async Task ResolveAlice()
        {
            fixture.Communication.Initialise(null, new AzureJoined());
            await fixture.Provider.ValidateIdentityAsync(null, true);
            await fixture.Provider.ValidateContextAsync();
        }

        private class AzureJoined : IDirectoryExtensions
        {
            public string GetAzureEmailAddress(uint sessionIdentifier) => "alice@example.com";
            public string GetADEmailAddress(string securityIdentifier, string username, string ldapEmailProperty) => null;
            public bool IsDomainJoined() => false;
            public bool IsDomainReachable() => false;
        }

        [Fact]
        public async Task Discovery_answers_the_user_s_methods_or_the_failure_for_an_unknown_address()
        {
            var known = await Exchange<DiscoveryResponse>(Frontend, s => s.Send<DiscoveryRequest>("Evrania.Api", m => m.EmailAddress = "alice@example.com"), ApiFixture.Frontend);
            Assert.Equal("alice@example.com", known.EmailAddress);
            Assert.Equal(global::Api.Messages.Entities.LoginMethods.BasicCloud, known.Methods.Single());
            Assert.Null(known.Exception);

            var unknown = await Exchange<DiscoveryResponse>(Frontend, s => s.Send<DiscoveryRequest>("Evrania.Api", m => m.EmailAddress = "nobody@example.com"), ApiFixture.Frontend);
            // An unknown address comes back as an exception inside the response, and the customer
            // must stay valid afterwards.
            Assert.NotNull(unknown.Exception);
            Assert.Equal(ContextStates.Valid, Data.Context.Customer.State);
        }

        [Fact]
        public async Task The_anti_tamper_password_disables_protection_and_a_wrong_one_is_refused()
        {
            var wrong = await Exchange<AuthorisationResponse>(Frontend, s => s.Send<AuthorisationRequest>("Evrania.Api", m => m.Password = "guess"), ApiFixture.Frontend);
            Assert.False(wrong.Result);

            // The mark is taken before the right password so that only the ToggleProtection sent
            // in answer to it is matched.
            var before = AnyMessageHandler.Received.Count;
            var right = await Exchange<AuthorisationResponse>(Frontend, s => s.Send<AuthorisationRequest>("Evrania.Api", m => m.Password = "tamper-secret"), ApiFixture.Frontend);
            Assert.True(right.Result);
            Assert.True(Wait.Until(() => AnyMessageHandler.Received.Skip(before).Any(r => r.Endpoint == "Evrania.Dns" && r.Message is ToggleProtection toggle && !toggle.Enabled)), "Dns was not told to disable protection");
        }

        [Fact]
        public async Task A_user_s_protection_is_disabled_with_the_password_and_enabled_again()
        {
            Assert.True(Wait.Until(() => Data.Context.Session.Sessions.Any()));
            // The request carries the session as an int, so the identifier read from the data is
            // cast.
            var session = (int)Data.Context.Session.Sessions.First().SessionIdentifier;

            var answer = await Exchange<AuthorisationUserResponse>(Frontend, s => s.Send<AuthorisationUserRequest>("Evrania.Api", m => { m.SessionId = session; m.Username = "root"; m.Password = "tamper-secret"; }), ApiFixture.Frontend);
            Assert.True(answer.Result);
            // Checked right after the reply arrives, so the Api must have disabled the session
            // before answering.
            Assert.Equal(ServiceProtection.Disabled, Data.Context.Session.Sessions.First().ProtectionState);

            await Frontend.Send<EnableUserProtection>("Evrania.Api", m => m.SessionId = session);
            Assert.True(Wait.Until(() => Data.Context.Session.Sessions.First().ProtectionState == ServiceProtection.Protected));

            // Disabling the session directly in the data gives EnableAllUserProtection something
            // to turn back on.
            Data.Context.Session.Sessions.First().ProtectionState = ServiceProtection.Disabled;
            await Frontend.Send<EnableAllUserProtection>("Evrania.Api", m => { });
            Assert.True(Wait.Until(() => Data.Context.Session.Sessions.All(s => s.ProtectionState == ServiceProtection.Protected)));
        }

        [Fact]
        public async Task Logout_ends_the_asking_user_s_sign_in()
        {
            // A sign-in comes first so that the logout has one to end.
            var signedIn = await Exchange<LoginResponse>(Frontend, s => s.Send<LoginRequest>("Evrania.Api", m => { m.EmailAddress = "alice@example.com"; m.Password = "alice-pass"; m.Method = global::Api.Messages.Entities.LoginMethods.BasicCloud; }), ApiFixture.Frontend);
            Assert.Null(signedIn.Exception);

            var answer = await Exchange<LogoutResponse>(Frontend, s => s.Send<LogoutRequest>("Evrania.Api", m => { }), ApiFixture.Frontend);
            Assert.True(answer.Result);
            Assert.Equal(LogoutReasons.Requested, answer.Reason);
            // The user identifiers name the account the tests run under, the user whose frontend
            // asked.
            Assert.Equal(new[] { System.Security.Principal.WindowsIdentity.GetCurrent().Name }, answer.UserIdentifiers);
        }

        [Fact]
        public async Task A_container_that_asks_gets_the_principal_settings_and_policy()
        {
            var asker = AnyMessageHandler.Received.Count;
            // Exchange waits for the policy. The other messages are read right after, so they must
            // have arrived at the asker by then.
            await Exchange<PolicyUpdated>(fixture.Receivers["Evrania.Asker"].MessageBus, s => s.Send<RefreshContainerDataRequest>("Evrania.Api", m => { }), "Evrania.Asker");
            var received = AnyMessageHandler.Received.Skip(asker).Where(r => r.Endpoint == "Evrania.Asker").Select(r => r.Type).ToList();
            Assert.Contains(typeof(PrincipalUpdated), received);
            Assert.Contains(typeof(SettingsUpdated), received);
        }

        [Fact]
        public async Task An_uploaded_file_reaches_the_cloud_and_a_missing_one_is_reported()
        {
            var path = Path.Combine(Path.GetTempPath(), $"logs-{Guid.NewGuid():N}.zip");
            File.WriteAllText(path, "log lines");
            // Matching on Path picks this upload's response, not one for another file.
            var answer = await Exchange<UploadFileResponse>(Frontend, s => s.Send<UploadFileRequest>("Evrania.Api", m => { m.Path = path; m.Requester = "tests"; }), ApiFixture.Frontend, r => r.Path == path);
            Assert.Null(answer.Exception);
            Assert.Equal("tests", answer.Requester);
            Assert.Equal("log lines", File.ReadAllText(ApiFixture.Received(Path.Combine("uploads", Path.GetFileName(path)))));

            var missing = path + ".gone";
            var failed = await Exchange<UploadFileResponse>(Frontend, s => s.Send<UploadFileRequest>("Evrania.Api", m => { m.Path = missing; m.Requester = "tests"; }), ApiFixture.Frontend, r => r.Path == missing);
            // A file that does not exist is reported by an exception in the response, not by the
            // absence of a reply.
            Assert.NotNull(failed.Exception);
        }

        [Fact]
        public async Task Dns_asks_for_a_new_certificate_and_reports_protection()
        {
            Assert.True(Wait.Until(() => Data.Certificate?.Public != null));
            var old = Data.Certificate.Public;
            // Matching on a changed public part skips any certificate message that still carries
            // the old certificate.
            var renewed = await Exchange<CertificateUpdated>(fixture.Receivers["Evrania.Dns"].MessageBus, s => s.Send<RenewCertificate>("Evrania.Api", m => { }), "Evrania.Dns", c => c.CertInfo.Public != old);
            Assert.Equal(Data.Certificate.Public, renewed.CertInfo.Public);

            // Deleting the status file first means its reappearance can only come from the report
            // this message causes.
            File.Delete(ApiFixture.Received("status.json"));
            // DnsServerAvailable is negated so that the reported value differs from the one the
            // Api holds.
            await fixture.Receivers["Evrania.Dns"].MessageBus.Send<ProtectionUpdated>("Evrania.Api", m => { m.Protection = global::Dns.Messages.Entities.ProtectionStates.Protected; m.DnsServerAvailable = !Data.DnsServerAvailable; });
            Assert.True(Wait.Until(() => File.Exists(ApiFixture.Received("status.json"))), "the new protection was not reported");
            Assert.Equal(ServiceProtection.Protected, Data.Protection);
        }

        [Fact]
        public async Task Product_and_session_changes_are_taken_in()
        {
            // The Deployment endpoint reports a new product version, which the Api stores in its
            // data.
            await fixture.Receivers["Evrania.Deployment"].MessageBus.Send<ProductUpdated>("Evrania.Api", m => { m.Version = "2.3.4.5"; m.Updated = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc); });
            Assert.True(Wait.Until(() => Data.Product.Version == "2.3.4.5"));

            // Emptying the session list means the list can only be filled again if the Api rereads
            // the sessions after the logon event.
            Data.Context.Session.Sessions.Clear();
            await Frontend.Send<SessionUpdated>("Evrania.Api", m => { m.Identifier = 1; m.State = global::Supervisor.Messages.SessionStates.SessionLogon; });
            Assert.True(Wait.Until(() => Data.Context.Session.Sessions.Any()), "the sessions were not read again");
        }

        [Fact]
        public async Task Remediation_gets_the_hashes_of_its_users_and_of_all()
        {
            await ResolveAlice();
            var remediation = fixture.Receivers["Evrania.Asker"].MessageBus;
            var answer = await Exchange<HashResponse>(remediation, s => s.Send<HashRequest>("Evrania.Api", m => { }), "Evrania.Asker");
            // The "****ALL****" key holds the hashes meant for every user; alice's own entry
            // appears only once she is resolved.
            Assert.Equal("INC-ALL-1", answer.UserHashes["****ALL****"].Single().IncidentId);
            Assert.Equal("INC-ALICE-1", answer.UserHashes["alice@example.com"].Single().IncidentId);
        }

        [Fact]
        public async Task Only_the_remediation_reports_the_cloud_refused_come_back()
        {
            var remediation = fixture.Receivers["Evrania.Asker"].MessageBus;
            // Builds, for a given user, a filler for a request with one successful SHA256 result,
            // so only the user differs between the reports.
            Func<string, Action<RemediationReportRequest>> report = user => m =>
            {
                m.MachineName = "test-machine";
                m.UserResults = new[] { new global::Api.Messages.Entities.RemediationUserResultData { User = user, Results = new[] { new global::Api.Messages.Entities.RemediationResultData { Hash = "abc", HashType = "SHA256", Result = global::Api.Messages.Entities.RemediationResultState.Success, RemediatedOn = DateTime.UtcNow, FileName = "x.exe", RemediatedFrom = "/tmp", Incident = "INC-1" } } } };
            };

            var accepted = await Exchange<RemediationReportResponse>(remediation, s => s.Send("Evrania.Api", report("alice@example.com")), "Evrania.Asker");
            // An empty Results list means the cloud accepted every user's results.
            Assert.Empty(accepted.Results);

            var refused = await Exchange<RemediationReportResponse>(remediation, s => s.Send("Evrania.Api", report("mallory@example.com")), "Evrania.Asker");
            // Only the refused user's results come back, here the one for mallory.
            Assert.Equal("mallory@example.com", refused.Results.Single().User);

            // A result without a date is reported without one.
            await Exchange<RemediationReportResponse>(remediation, s => s.Send<RemediationReportRequest>("Evrania.Api", m => { report("alice@example.com")(m); m.UserResults[0].Results[0].RemediatedOn = null; }), "Evrania.Asker");
            Assert.DoesNotContain("\"Z\"", File.ReadAllText(ApiFixture.Received("remediation-results.json")));
        }

        [Fact]
        public async Task An_enrolment_request_fetches_the_cookies()
        {
            await ResolveAlice();
            var deployment = fixture.Receivers["Evrania.Deployment"].MessageBus;
            // The match waits for a message holding alice's cookie and ignores ones without it.
            var cookies = await Exchange<EnrollmentCookieReceived>(deployment, s => s.Send<EnrollmentRequest>("Evrania.Api", m => { }), "Evrania.Deployment", c => c.UserCookies.ContainsKey("alice@example.com"));
            Assert.Equal("EvraniaEnrolment", cookies.UserCookies["alice@example.com"].Name);
        }

        [Fact]
        public async Task A_password_sign_in_sends_the_principal_and_a_wrong_password_is_refused()
        {
            var wrong = await Exchange<LoginResponse>(Frontend, s => s.Send<LoginRequest>("Evrania.Api", m => { m.EmailAddress = "alice@example.com"; m.Password = "nope"; m.Method = global::Api.Messages.Entities.LoginMethods.BasicCloud; }), ApiFixture.Frontend);
            // A wrong password gives an exception and no email address in the response.
            Assert.NotNull(wrong.Exception);
            Assert.Null(wrong.EmailAddress);

            // The mark keeps a PrincipalUpdated sent before this sign-in from satisfying the check
            // below.
            var before = AnyMessageHandler.Received.Count;
            var signedIn = await Exchange<LoginResponse>(Frontend, s => s.Send<LoginRequest>("Evrania.Api", m => { m.EmailAddress = "alice@example.com"; m.Password = "alice-pass"; m.Method = global::Api.Messages.Entities.LoginMethods.BasicCloud; }), ApiFixture.Frontend);
            Assert.Equal("alice@example.com", signedIn.EmailAddress);
            Assert.False(signedIn.VerificationRequired);
            Assert.True(Wait.Until(() => AnyMessageHandler.Received.Skip(before).Any(r => r.Endpoint == "Evrania.Dns" && r.Message is PrincipalUpdated)), "the principal was not sent on");
            // A successful sign-in also adds the user to the context's users in the Valid state.
            Assert.Contains(Data.Context.Users, u => u.Value == "alice@example.com" && u.State == ContextStates.Valid);
        }

        [Fact]
        public async Task A_two_step_sign_in_asks_for_the_code_refuses_a_wrong_one_and_accepts_the_right_one()
        {
            Action<LoginRequest> bob = m => { m.EmailAddress = "bob@example.com"; m.Password = "bob-pass"; m.Method = global::Api.Messages.Entities.LoginMethods.BasicAd; };

            var challenge = await Exchange<LoginResponse>(Frontend, s => s.Send<LoginRequest>("Evrania.Api", bob), ApiFixture.Frontend, r => r.VerificationRequired);
            Assert.Null(challenge.Exception);
            Assert.Equal(global::Api.Messages.Responses.VerificationMethods.Email, challenge.VerificationMethod);
            // The recipient is masked, keeping only the first letter of the name and the domain.
            Assert.Equal("b***@example.com", challenge.VerificationRecipient);

            // A wrong code is refused and the response still asks for verification; it carries a
            // binding for the next try.
            var refused = await Exchange<LoginResponse>(Frontend, s => s.Send<LoginRequest>("Evrania.Api", m => { bob(m); m.VerificationBinding = challenge.VerificationBinding; m.VerificationCode = "000000"; }), ApiFixture.Frontend, r => r.VerificationRequired);
            Assert.False(refused.VerificationCodeValid);

            // The binding comes from the latest response, the refused one, not from the first
            // challenge.
            var accepted = await Exchange<LoginResponse>(Frontend, s => s.Send<LoginRequest>("Evrania.Api", m => { bob(m); m.VerificationBinding = refused.VerificationBinding; m.VerificationCode = "246810"; }), ApiFixture.Frontend, r => r.EmailAddress != null);
            Assert.Equal("bob@example.com", accepted.EmailAddress);
        }

        [Fact]
        public void The_sign_in_client_reads_a_url_s_own_host_and_two_step_only_from_its_code()
        {
            var extractor = new global::Evrania.Services.Windows.CloudClient.Api.Discovery.UrlAuthorityExtractor();
            // Only the scheme and host of the URL itself are kept; the address in its query string
            // is ignored.
            Assert.Equal("https://login.example.com", extractor.Extract("https://login.example.com/sso?return=https://other.example.net/x"));

            var methods = new[] { new global::Evrania.Services.Windows.Interfaces.Data.Authentication.AuthMethod(global::Evrania.Services.Windows.Interfaces.Data.Authentication.AuthMethodType.BasicCloud, global::Evrania.Services.Windows.Interfaces.Data.Authentication.AuthMethodStatus.InvalidCredential) };
            // Both messages contain the digits 016, but only the one whose code is 0016 asks for a
            // verification code.
            Assert.False(new global::Evrania.Services.Windows.Interfaces.Data.Authentication.TestLoginResult(new global::Evrania.Services.Windows.Interfaces.Data.Authentication.AuthState(methods), true, "0160 Account locked").TwoStepAuthenticationVerificationCodeRequired);
            Assert.True(new global::Evrania.Services.Windows.Interfaces.Data.Authentication.TestLoginResult(new global::Evrania.Services.Windows.Interfaces.Data.Authentication.AuthState(methods), true, "0016 Verification code required").TwoStepAuthenticationVerificationCodeRequired);
        }

        [Fact]
        public async Task Single_sign_on_gives_the_provider_and_signs_in_with_the_saml_key()
        {
            var federation = await Exchange<FederationResponse>(Frontend, s => s.Send<FederationRequest>("Evrania.Api", m => m.EmailAddress = "carol@example.com"), ApiFixture.Frontend);
            Assert.Null(federation.Exception);
            // The email is URL-encoded in the login hint, with @ becoming %40.
            Assert.Equal("http://127.0.0.1:5189/sso/idp?login_hint=carol%40example.com", federation.ProviderUrl);
            Assert.Equal("http://127.0.0.1:5189/sso/acs", federation.RedirectUrl);

            // Matching on an exception as well as an email makes a failed sign-in reach the
            // assertion instead of waiting out the timeout.
            var signedIn = await Exchange<LoginResponse>(Frontend, s => s.Send<LoginRequest>("Evrania.Api", m => { m.EmailAddress = "carol@example.com"; m.Key = "carol-saml"; m.Method = global::Api.Messages.Entities.LoginMethods.SingleSignOn; }), ApiFixture.Frontend, r => r.EmailAddress != null || r.Exception != null);
            Assert.Equal("carol@example.com", signedIn.EmailAddress);
        }
    }
}

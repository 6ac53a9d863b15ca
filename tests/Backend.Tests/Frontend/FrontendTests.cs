/*
 * These tests exercise the frontend's message handler without WPF. The handler is built with a
 * TestEnvironment whose diagnostics and presentation are recorders. Handle builds each message
 * through NServiceBus's MessageMapper, passes it to the handler, and returns the presentation
 * calls recorded so far as one string. The tests compare those strings and the recorded profiles
 * with expected text. They also start the container runtime under mono and read the output it
 * prints, and they call private PresentationProvider methods by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;
using Api.Messages.Events;
using Api.Messages.Responses;
using Backend.Tests.Infrastructure;
using Deployment.Messages.Events;
using Deployment.Messages.Requests;
using Diagnostics.Messages.Entities;
using Diagnostics.Messages.Responses;
using Dns.Messages.Actions;
using Frontend.Messages.Actions;
using Frontend.Services.Entities;
using Frontend.Services.Handlers;
using Frontend.Services.Interfaces;
using Frontend.Services.Providers;
using Infrastructure.Messages.Actions;
using Infrastructure.Services.Extensions.Process;
using Infrastructure.Services.Interfaces;
using NServiceBus;
using NServiceBus.MessageInterfaces.MessageMapper.Reflection;
using Xunit;
using DirectIpOverrideEnum = Infrastructure.Services.Entities.DirectIpOverrideEnum;

namespace Backend.Tests.FrontendServices
{
    /// <summary>
    /// The frontend's message handler with a presentation of the test's (the real one needs WPF,
    /// which Mono lacks): each message reaches the presentation call it is meant for, with the
    /// values it carries. (With the other environment tests: the frontend container it starts is
    /// a child of this process, as the supervisor tests' frontends are.)
    /// </summary>
    [Collection("Environments")]
    public class FrontendTests
    {
        /// <summary>
        /// The mapper is static and shared; each Handle call initialises it with the type it is
        /// about to create.
        /// </summary>
        private static readonly MessageMapper Mapper = new MessageMapper();
        /// <summary>
        /// xUnit creates a new class instance for each test, so both recorders start empty in every
        /// test.
        /// </summary>
        private readonly RecordingPresentation presentation = new RecordingPresentation();
        private readonly RecordingDiagnostics diagnostics = new RecordingDiagnostics();
        private readonly FrontendMessageHandler handler;
        /// <summary>
        /// The current Windows identity's security identifier is the user that logout and cookie
        /// messages must name to be shown.
        /// </summary>
        private readonly string user = ProcessExtensionsStatics.GetSecurityIdentifier(WindowsIdentity.GetCurrent().Name);

        public FrontendTests()
        {
            // Diagnostics is set to the recorder, so profiles sent through the environment land in
            // diagnostics.Profiles.
            var environment = new TestEnvironment("Backend.Tests.Frontend") { Diagnostics = diagnostics };
            handler = new FrontendMessageHandler(environment, presentation);
        }

        /// <summary>
        /// Handle returns every call recorded since the last Clear, not just this message's, which
        /// is why tests clear presentation.Calls between expectations.
        /// </summary>
        private string Handle<T>(Action<T> fill)
        {
            // Initialize makes the mapper able to build T, including a message declared as an
            // interface; CreateInstance then applies fill to the new instance.
            Mapper.Initialize(new[] { typeof(T) });
            ((IHandleMessages<T>)handler).Handle(Mapper.CreateInstance(fill), null).Wait();
            return string.Join(" | ", presentation.Calls);
        }

        [Fact]
        public void Simple_messages_reach_their_display_with_their_values()
        {
            var failure = new Exception("down");
            Assert.Equal("DisplayNotification(hello)", Handle<DisplayNotification>(m => m.Content = "hello"));
            presentation.Calls.Clear();
            // A null exception is recorded as an empty value, which leaves the trailing ", " in
            // the expected text.
            Assert.Equal("DisplayFederationResponse(https://idp/, https://back/, )", Handle<FederationResponse>(m => { m.ProviderUrl = "https://idp/"; m.RedirectUrl = "https://back/"; }));
            presentation.Calls.Clear();
            Assert.Equal("DisplayAuthorisationResponse(True)", Handle<AuthorisationResponse>(m => m.Result = true));
            presentation.Calls.Clear();
            Assert.Equal("DisplayAuthorisationUserResponse(False)", Handle<AuthorisationUserResponse>(m => m.Result = false));
            presentation.Calls.Clear();
            // Only the exception's message is recorded, so "down" stands for the whole failure.
            Assert.Equal("DisplayUploadLogResponse(down)", Handle<UploadLogResponse>(m => m.Exception = failure));
            presentation.Calls.Clear();
            Assert.Equal("DisplayExportLogResponse(/tmp/logs.zip, )", Handle<ExportLogResponse>(m => m.Path = "/tmp/logs.zip"));
            presentation.Calls.Clear();
            Assert.Equal("DisplayUpdateProgress(42)", Handle<DownloadProgressed>(m => m.ProgressPercent = 42));
            presentation.Calls.Clear();
            Assert.Equal("DisplayUpdateFinished(True)", Handle<DownloadCompleted>(m => m.Success = true));
        }

        [Fact]
        public void Enumerations_of_the_messages_become_the_frontends_own()
        {
            // The recorder joins the methods with "," and no space, so two converted values read
            // "BasicAd,SingleSignOn".
            Assert.Equal("DisplayDiscoveryResponse(a@b.c, BasicAd,SingleSignOn, )", Handle<DiscoveryResponse>(m => { m.EmailAddress = "a@b.c"; m.Methods = new List<Api.Messages.Entities.LoginMethods> { Api.Messages.Entities.LoginMethods.BasicAd, Api.Messages.Entities.LoginMethods.SingleSignOn }; }));
            presentation.Calls.Clear();
            // The verification fields are recorded as Binding/Method/Recipient/ValidCode;
            // ValidCode is never set, so it reads False.
            Assert.Equal("DisplayLoginResponse(a@b.c, , True, bind/Sms/+44/False)", Handle<LoginResponse>(m => { m.EmailAddress = "a@b.c"; m.VerificationRequired = true; m.VerificationBinding = "bind"; m.VerificationMethod = Api.Messages.Responses.VerificationMethods.Sms; m.VerificationRecipient = "+44"; }));
            presentation.Calls.Clear();
            Assert.Equal("DisplayProtection(SystemAndUserDisabled)", Handle<ProtectionUpdated>(m => m.Protection = Dns.Messages.Entities.ProtectionStates.SystemAndUserDisabled));
        }

        [Fact]
        public void A_logout_is_shown_only_to_the_users_it_names()
        {
            // No call is recorded for a user the message does not name, so the second expectation
            // needs no Clear before it.
            Assert.Equal("", Handle<LogoutResponse>(m => { m.Result = true; m.UserIdentifiers = new List<string> { "someone else" }; }));
            Assert.Equal("DisplayLogoutResponse(True, DateTooSkewed)", Handle<LogoutResponse>(m => { m.Result = true; m.Reason = Api.Messages.Responses.LogoutReasons.DateTooSkewed; m.UserIdentifiers = new List<string> { user }; }));
        }

        [Fact]
        public void The_principal_shown_is_the_disposition_of_this_session()
        {
            var session = Process.GetCurrentProcess().GetSessionIdentifier();
            // The identities are in the same order as the dispositions. The other session's
            // identity is first, so "me" is expected because it sits at the same position as this
            // session's identity.
            var identities = new List<IdentityData> { new IdentityData { SessionIdentifier = session + 1 }, new IdentityData { SessionIdentifier = session } };
            var dispositions = new List<DispositionData> { new DispositionData("other", DispositionTypes.Local, 1, null), new DispositionData("me", DispositionTypes.Explicit, 1, null) };
            Assert.Equal("DisplayPrincipal(me, Explicit, 1)", Handle<PrincipalUpdated>(m => m.Principal = new PrincipalInfo(identities, dispositions)));

            presentation.Calls.Clear();
            // With the first disposition removed, "me" lines up with the other session's identity,
            // and nothing is expected to be shown.
            dispositions.RemoveAt(0);
            Assert.Equal("", Handle<PrincipalUpdated>(m => m.Principal = new PrincipalInfo(identities, dispositions)));
        }

        [Fact]
        public void Settings_are_shown_and_the_direct_ip_mode_profiled_with_the_local_override_first()
        {
            // Of the eleven settings values, five booleans are displayed. Protected mode with the
            // Universal override is expected to profile Direct IP as Enabled.
            Assert.Equal("DisplaySettings(True, True, False, True, False)", Handle<SettingsUpdated>(m => m.Settings = new SettingsInfo(true, true, false, true, false, false, false, DirectIpModeEnum.Protected, false, DirectIpOverrideEnum.Universal, null)));
            Assert.Equal("Direct IP=Enabled", diagnostics.Profiles.Single());

            diagnostics.Profiles.Clear();
            Handle<LocalOverrideSettingsUpdated>(m => m.LocalOverrides = new LocalOverrideSettings(DirectIpModeEnum.Protected, DirectIpOverrideEnum.Off));
            // The Off override is expected to win over the Protected mode and be marked as a local
            // override.
            Assert.Equal("Direct IP=Disabled (local override)", diagnostics.Profiles.Single());

            diagnostics.Profiles.Clear();
            Handle<LocalOverrideSettingsUpdated>(m => m.LocalOverrides = new LocalOverrideSettings(DirectIpModeEnum.Protected, DirectIpOverrideEnum.Default));
            // The Default override is expected to add no profile at all.
            Assert.Empty(diagnostics.Profiles);
        }

        [Fact]
        public void A_policy_date_is_shown_when_it_can_be_read()
        {
            var updated = new DateTime(2026, 12, 1, 10, 30, 0);
            // The date goes through ToString on both sides, so the current culture's format
            // matches whichever culture is in use.
            Assert.Equal($"DisplayPolicy({updated})", Handle<PolicyUpdated>(m => m.Policy = new PolicyInfo(null, null, null, updated.ToString())));
            presentation.Calls.Clear();
            Assert.Equal("", Handle<PolicyUpdated>(m => m.Policy = new PolicyInfo(null, null, null, "not a date")));
        }

        [Fact]
        public void Only_an_update_that_is_not_silent_is_offered()
        {
            Assert.Equal("DisplayUpdate(2.1.0.5, abc, https://u/)", Handle<NewUpdateAvailable>(m => m.Info = new NewUpdateInfo { Version = "2.1.0.5", FileHashSha256 = "abc", DownloadUrl = "https://u/" }));
            presentation.Calls.Clear();
            // A silent update with a short version string is expected to produce no call.
            Assert.Equal("", Handle<NewUpdateAvailable>(m => m.Info = new NewUpdateInfo { Version = "2.2", SilentUpdate = true }));
        }

        [Fact]
        public void Diagnostics_become_rows_by_endpoint_with_lists_one_item_a_line()
        {
            var diagnosticsList = new List<DiagnosticsInfo>
            {
                new DiagnosticsInfo { Endpoint = "Evrania.Dns", Profiles = new List<ProfileInfo> { new ProfileInfo { Name = "Dns.Profile.Addresses", Value = new List<string> { "1.1.1.1", "8.8.8.8" } } } },
                new DiagnosticsInfo { Endpoint = "Evrania.Api", Profiles = new List<ProfileInfo> { new ProfileInfo { Name = "Api.Profile.Account", Value = "acme" } } }
            };
            // DisplayDiagnostics stores the rows instead of recording a call, so they are read
            // from presentation.Diagnostics.
            Handle<DiagnosticsResponse>(m => m.Diagnostics = diagnosticsList);

            var rows = presentation.Diagnostics.Select(s => $"{s.Section}:{s.Name}={((StatusInfoObjectValue)s.Value).Content}");
            // The list puts the DNS endpoint first, yet its row is expected second, so rows are
            // ordered by endpoint. A list value is expected to become one item per line, joined
            // with Environment.NewLine.
            Assert.Equal(new[] { "Evrania.Api:Api.Profile.Account=acme", $"Evrania.Dns:Dns.Profile.Addresses=1.1.1.1{Environment.NewLine}8.8.8.8" }, rows);
        }

        [Fact]
        public void The_enrolment_cookie_is_written_for_this_user_and_the_browsers_profiled()
        {
            var home = Environment.GetEnvironmentVariable("HOME");
            // HOME points at a new temp folder, so the cookie file is written there and not in the
            // real home.
            Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "frontend-" + Guid.NewGuid().ToString("N"))).FullName);
            try
            {
                Assert.Equal("", Handle<IEAddCookieRequest>(m => { m.User = "someone else"; m.Cookie = "enrol=1"; }));
                // The upper-cased identifier is still expected to match this user, so the
                // comparison ignores case.
                Assert.Equal("UpdateIECookieFoundState(True)", Handle<IEAddCookieRequest>(m => { m.User = user.ToUpper(); m.Cookie = "enrol=1; path=/; domain=evrania.com"; }));
                // The cookie file is expected to hold the URL built from the domain, the cookie's
                // name, and the whole cookie string, separated by tabs.
                Assert.Contains("http://evrania.com\tenrol\tenrol=1", File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".wininet-cookies")));

                Handle<UserEnrollmentUpdated>(m => { m.User = user; m.ChromeEnrolled = true; m.FirefoxEnrolled = false; });
                // The last entry reads Success because UpdateIECookieFoundState(True) above stored
                // that state in the recorder. The browser with no value given reads Unknown.
                Assert.Equal("Google Chrome=Success, Microsoft Edge=Unknown, Firefox=Failed, Internet Explorer 11=Success", diagnostics.Profiles.Single());
            }
            finally
            {
                // HOME is restored in finally, so later tests see the real value even if an
                // assertion fails.
                Environment.SetEnvironmentVariable("HOME", home);
            }
        }

        /// <summary>
        /// The container builds the frontend's environment for its user's endpoint; under Mono it
        /// stops where the environment first needs WPF, and says so.
        /// </summary>
        [Fact]
        public void The_container_creates_the_frontend_environment_which_stops_where_it_needs_wpf()
        {
            var bin = Hosting.SupervisorTests.BinariesFolder();
            var output = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // The runtime gets the endpoint name, false, three empty quoted arguments and this
            // process's id. Both output streams are redirected so its messages can be read.
            var container = Process.Start(new ProcessStartInfo("mono", $"{Path.Combine(bin, "Container.Runtime.exe")} Evrania.Frontend false \"\" \"\" \"\" {Process.GetCurrentProcess().Id}") { WorkingDirectory = bin, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // The handlers run on other threads, which is why the output goes into a
            // ConcurrentQueue.
            container.OutputDataReceived += (s, e) => output.Enqueue(e.Data);
            container.ErrorDataReceived += (s, e) => output.Enqueue(e.Data);
            container.BeginOutputReadLine();
            container.BeginErrorReadLine();
            try
            {
                // PresentationFramework is the WPF assembly; a line naming it together with the
                // start failure shows where the container stopped.
                Assert.True(Wait.Until(() => output.Any(l => l != null && l.Contains("The environment could not be started") && l.Contains("PresentationFramework"))), "the container did not report where WPF stopped it");
                Assert.Contains(output, l => l != null && l.Contains("(Frontend.Services.Environment.FrontendEnvironment)"));
            }
            finally
            {
                // The container is killed in finally, whether the assertions pass or fail.
                container.Kill();
            }
        }

        /// <summary>The provider's own rules that need no WPF, reached as the provider calls them.</summary>
        [Fact]
        public void The_provider_reads_the_sign_on_result_and_error_titles_and_offers_only_newer_versions()
        {
            // Only the environment is needed for these rules, so the second argument is null.
            var provider = new PresentationProvider(new TestEnvironment("Backend.Tests.Frontend"), null);
            // Call looks up a non-public instance or static method by name and invokes it on the
            // provider, casting the result to T.
            T Call<T>(string name, params object[] arguments) => (T)typeof(PresentationProvider).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(provider, arguments);

            // Only a status parameter equal to "true" counts as success; "yes" and a missing
            // status both give false.
            Assert.True(Call<bool>("ExtractFederationStatus", "?a=1&status=true&key=k"));
            Assert.False(Call<bool>("ExtractFederationStatus", "?status=yes"));
            Assert.False(Call<bool>("ExtractFederationStatus", "?key=k"));
            Assert.Equal("abc", Call<string>("ExtractFederationKey", "?status=true&key=abc&x=1"));
            // The literal key "NULL" is expected to be read as no key, the same as an empty query.
            Assert.Null(Call<string>("ExtractFederationKey", "?status=true&key=NULL"));
            Assert.Null(Call<string>("ExtractFederationKey", ""));

            // Reflection writes out and ref parameters back into this array, so arguments[1] holds
            // the state the method set.
            var arguments = new object[] { "Certificate Error: Navigation Blocked", null, null };
            Assert.True(Call<bool>("ContainsFederationException", arguments));
            Assert.Equal(FederationStates.CertificateError, arguments[1]);
            arguments = new object[] { "Sign in", null, null };
            Assert.False(Call<bool>("ContainsFederationException", arguments));
            Assert.Equal(FederationStates.Unknown, arguments[1]);

            Assert.False(Call<bool>("IsNewerVersion", new Version(2, 0, 0, 0), new Version(1, 5, 0, 0)));
            Assert.True(Call<bool>("IsNewerVersion", new Version(1, 0, 0, 0), new Version(1, 0, 1, 0)));
            Assert.True(Call<bool>("IsNewerVersion", null, new Version(1, 0)));
        }

        /// <summary>
        /// RecordingDiagnostics stores each profile as "name=value" text. The dictionary overload
        /// joins all its pairs into one entry, which is why one Single() check covers every
        /// browser. Traces are ignored.
        /// </summary>
        private class RecordingDiagnostics : IProvideDiagnostics
        {
            public readonly List<string> Profiles = new List<string>();

            public Task ProfileAsync(string name, object value)
            {
                Profiles.Add($"{name}={value}");
                return Task.CompletedTask;
            }

            public Task ProfileAsync(Dictionary<string, object> properties)
            {
                Profiles.Add(string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}")));
                return Task.CompletedTask;
            }

            public Task TraceAsync(string name) => Task.CompletedTask;

            public Task TraceAsync(string name, Exception exception) => Task.CompletedTask;
        }

        /// <summary>
        /// RecordingPresentation turns each call into "Name(v1, v2, …)" text, with null values left
        /// empty. It keeps the diagnostics rows as they were given. The cookie-found state it
        /// stores is returned by GetIECookieFoundState.
        /// </summary>
        private class RecordingPresentation : IProvidePresentation
        {
            public readonly List<string> Calls = new List<string>();
            public List<StatusInfo> Diagnostics;
            private bool? cookieFound;

            private void Record(string name, params object[] values) => Calls.Add($"{name}({string.Join(", ", values)})");

            /// <summary>
            /// Data is null, so these tests cannot rely on presentation data.
            /// </summary>
            public PresentationData Data => null;
            public void Initialise() => Record(nameof(Initialise));
            public void OnStarted() => Record(nameof(OnStarted));
            public void Stop() => Record(nameof(Stop));
            public void DisplayNotification(string content) => Record(nameof(DisplayNotification), content);
            public void DisplayRemediationToastNotification(string content, string iconName) => Record(nameof(DisplayRemediationToastNotification), content, iconName);
            public void DisplayDeviceEnrollmentToastNotification(string content, string iconName) => Record(nameof(DisplayDeviceEnrollmentToastNotification), content, iconName);
            public void DisplayDiscoveryResponse(string emailAddress, List<LoginMethods> methods, Exception exception) => Record(nameof(DisplayDiscoveryResponse), emailAddress, string.Join(",", methods), exception?.Message);
            public void DisplayFederationResponse(string providerUrl, string redirectUrl, Exception exception) => Record(nameof(DisplayFederationResponse), providerUrl, redirectUrl, exception?.Message);
            public void DisplayLoginResponse(string emailAddress, Exception exception, bool verificationRequired, VerificationInfo info) => Record(nameof(DisplayLoginResponse), emailAddress, exception?.Message, verificationRequired, $"{info.Binding}/{info.Method}/{info.Recipient}/{info.ValidCode}");
            public void DisplayLogoutResponse(bool result, Frontend.Services.Entities.LogoutReasons reason) => Record(nameof(DisplayLogoutResponse), result, reason);
            public void DisplayAuthorisationResponse(bool result) => Record(nameof(DisplayAuthorisationResponse), result);
            public void DisplayAuthorisationUserResponse(bool result) => Record(nameof(DisplayAuthorisationUserResponse), result);
            public void DisplayUploadLogResponse(Exception exception) => Record(nameof(DisplayUploadLogResponse), exception?.Message);
            public void DisplayExportLogResponse(string path, Exception exception) => Record(nameof(DisplayExportLogResponse), path, exception?.Message);
            public void DisplayPrincipal(string name, DispositionStates disposition, int count) => Record(nameof(DisplayPrincipal), name, disposition, count);
            public void DisplaySettings(bool enableAutoUpdate, bool enableUserAuthentication, bool enforceUserAuthentication, bool enableUserAuthorisation, bool enableDeviceEnrollment) => Record(nameof(DisplaySettings), enableAutoUpdate, enableUserAuthentication, enforceUserAuthentication, enableUserAuthorisation, enableDeviceEnrollment);
            public void DisplayProtection(Frontend.Services.Entities.ProtectionStates protection) => Record(nameof(DisplayProtection), protection);
            public void DisplayPolicy(DateTime updated) => Record(nameof(DisplayPolicy), updated);
            public void DisplayUpdate(Version version, string sha256, string updateUrl) => Record(nameof(DisplayUpdate), version, sha256, updateUrl);
            public void DisplayUpdateProgress(int percentage) => Record(nameof(DisplayUpdateProgress), percentage);
            public void DisplayUpdateFinished(bool success) => Record(nameof(DisplayUpdateFinished), success);
            public void DisplayUpdateTimeOut() => Record(nameof(DisplayUpdateTimeOut));
            public void DisplayEnforceAuth() => Record(nameof(DisplayEnforceAuth));
            public void DisplayDiagnostics(List<StatusInfo> statuses) => Diagnostics = statuses;
            public void UpdateIECookieFoundState(bool? found) { cookieFound = found; Record(nameof(UpdateIECookieFoundState), found); }
            public bool? GetIECookieFoundState() => cookieFound;
        }
    }
}

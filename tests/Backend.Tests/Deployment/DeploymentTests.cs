/*
 * These tests drive the deployment container under test from the shared Api fixture. Messages that
 * the Api sends to its own deployment endpoint are captured by AnyMessageHandler and sent again to
 * the test endpoint. The resolved installation provider's Data is then polled until it shows their
 * effect. Results are read from files under the base directory or the fixture's system root, from
 * a registry key, and from frontend messages recorded after a "before" index into
 * AnyMessageHandler.Received. The tests cover an update's announcement, download, hash check and
 * install; a DNS-over-HTTPS browser policy; one StartUpdate from the elevated runtime; and a
 * user's enrolment cookie.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Api.Messages.Events;
using Autofac;
using Backend.Tests.ApiServices;
using Backend.Tests.Infrastructure;
using Deployment.Messages.Actions;
using Deployment.Messages.Events;
using Deployment.Messages.Requests;
using Deployment.Services.Interfaces;
using Infrastructure.Services.Extensions.Process;
using Infrastructure.Services.Frameworks.Impersonator;
using Microsoft.Win32;
using NServiceBus;
using Xunit;

namespace Backend.Tests.DeploymentServices
{
    /// <summary>
    /// The "Api" collection gives every test here the same ApiFixture, and xUnit does not run tests
    /// of one collection in parallel.
    /// </summary>
    [Collection("Api")]
    public class DeploymentTests
    {
        /// <summary>
        /// This is the endpoint the forwarded and direct messages go to, kept apart from the
        /// deployment endpoint the Api itself addresses.
        /// </summary>
        private const string Endpoint = "Evrania.DeploymentUnderTest";
        private readonly ApiFixture fixture;
        /// <summary>
        /// The provider comes from the fixture's deployment registry; its Data and methods are how
        /// the tests see and drive the container's state.
        /// </summary>
        private readonly IProvideInstallation provider;

        public DeploymentTests(ApiFixture fixture)
        {
            this.fixture = fixture;
            provider = fixture.Deployment.Registry.Resolve<IProvideInstallation>();
        }

        /// <summary>
        /// The fixture's "Asker" receiver bus sends both forwarded copies and freshly built
        /// messages.
        /// </summary>
        private IMessageSession Api => fixture.Receivers["Evrania.Asker"].MessageBus;

        /// <summary>
        /// Forward waits until a T has been recorded on the Api's deployment endpoint, then sends
        /// the last one recorded to Endpoint. Waiting first ensures Last has a message to return;
        /// if none arrives in time, the assertion names the missing type.
        /// </summary>
        private void Forward<T>() where T : class
        {
            Assert.True(Wait.Until(() => AnyMessageHandler.Has("Evrania.Deployment", typeof(T))), $"the Api sent no {typeof(T).Name}");
            var options = new SendOptions();
            options.SetDestination(Endpoint);
            Api.Send(AnyMessageHandler.Last("Evrania.Deployment", typeof(T)), options).Wait();
        }

        /// <summary>
        /// Installed returns the path under the base directory where an installed file is expected
        /// to appear.
        /// </summary>
        private static string Installed(string file) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installed", file);

        [Fact]
        public void An_announced_update_is_downloaded_checked_and_installed_and_a_wrong_one_is_not()
        {
            // The Api announces the update when the installed version is older.
            fixture.Provider.UpdateEndpointProduct("1.0.0.0", DateTime.UtcNow);
            fixture.Api.Scheduler.TriggerJob(new Quartz.JobKey("EndpointUpdateTask")).Wait();
            Forward<SettingsUpdated>();
            Forward<NewUpdateAvailable>();
            // The wait needs both forwarded messages applied: auto-update on from the settings,
            // and the file name from the announcement.
            Assert.True(Wait.Until(() => provider.Data.Settings.EnableAutoUpdate && provider.Data.Update.FileName == "EvraniaAgent-99.1.0.0.msi"));
            // Any installer left by an earlier run is removed, so the File.Exists check below
            // proves this run installed it.
            File.Delete(Installed("EvraniaAgent-99.1.0.0.msi"));

            // Messages are counted before sending, so Skip(before) only sees the reports caused by
            // this StartUpdate.
            var before = AnyMessageHandler.Received.Count;
            Api.Send<StartUpdate>(Endpoint, m => { }).Wait();
            Assert.True(Wait.Until(() => File.Exists(Installed("EvraniaAgent-99.1.0.0.msi"))), "the update was not installed");
            // The content check proves the installed file is the one that was served, not merely
            // some file with that name.
            Assert.Equal("agent installer 99.1.0.0", File.ReadAllText(Installed("EvraniaAgent-99.1.0.0.msi")));
            Assert.True(Wait.Until(() => AnyMessageHandler.Received.Skip(before).Any(r => r.Endpoint == ApiFixture.Frontend && r.Message is DownloadProgressed progressed && progressed.ProgressPercent == 100)));
            Assert.True(Wait.Until(() => AnyMessageHandler.Received.Skip(before).Any(r => r.Endpoint == ApiFixture.Frontend && r.Message is DownloadCompleted completed && completed.Success)));

            File.Delete(Installed("EvraniaAgent-99.1.0.0.msi"));
            // The version, URL and file name stay the same, but the expected hash is replaced with
            // another 64-character string; the failed completion asserted below shows the download
            // no longer matches it.
            provider.SetUpdate(new Version(99, 1, 0, 0), provider.Data.Update.DownloadUrl, provider.Data.Update.FileName, new string('0', 64));
            before = AnyMessageHandler.Received.Count;
            provider.ExecuteUpdate(true);
            Assert.True(Wait.Until(() => AnyMessageHandler.Received.Skip(before).Any(r => r.Endpoint == ApiFixture.Frontend && r.Message is DownloadCompleted completed && !completed.Success)));
            // A download that fails its check leaves no installed file behind.
            Assert.False(File.Exists(Installed("EvraniaAgent-99.1.0.0.msi")));
        }

        [Fact]
        public void Dns_over_https_is_forced_off_in_installed_browsers_unless_kept()
        {
            // An empty file at the browser's executable path under the fixture root makes the
            // browser appear installed.
            var chrome = Path.Combine(ApiFixture.SystemRoot, "opt/google/chrome/chrome");
            var policy = Path.Combine(ApiFixture.SystemRoot, "etc/opt/chrome/policies/managed/evrania-doh.json");
            Directory.CreateDirectory(Path.GetDirectoryName(chrome));
            File.WriteAllText(chrome, "");
            // The policy file is deleted first, so its presence later can only come from
            // DisableDoH.
            File.Delete(policy);

            const string keep = @"SYSTEM\CurrentControlSet\Services\Evrania Security Agent\KeepDoH";
            // Dispose only closes the handle; the key itself stays and is what keeps DoH.
            Registry.LocalMachine.CreateSubKey(keep).Dispose();
            try
            {
                provider.DisableDoH();
                Assert.False(File.Exists(policy));
            }
            finally
            {
                // The key is removed in finally, so a failed assertion cannot leave it in place
                // for the second call or for other tests.
                Registry.LocalMachine.DeleteSubKeyTree(keep);
            }

            provider.DisableDoH();
            Assert.Contains("\"DnsOverHttpsMode\": \"off\"", File.ReadAllText(policy));
            // Only the browser whose executable was created gets a policy; the other browser's
            // policies.json path stays absent.
            Assert.False(File.Exists(Path.Combine(ApiFixture.SystemRoot, "etc/firefox/policies/policies.json")));
        }

        /// <summary>
        /// TestUser serves as both the impersonator and the process extension passed to Initialise.
        /// Every user path resolves to its own temp home, container processes are this test
        /// process, sessions come from the real static helpers, and it reports no security
        /// identifier and no server.
        /// </summary>
        private class TestUser : IUserImpersonator, IProcessExtension
        {
            /// <summary>
            /// The "N"-formatted GUID makes each instance's home unique, so cookie files from
            /// different runs cannot mix. The folder is not created here.
            /// </summary>
            public readonly string Home = Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid().ToString("N"));
            public List<string> GetUserPaths(int processId) => new List<string> { Home };
            public Process[] GetContainerProcesses(string processName) => new[] { Process.GetCurrentProcess() };
            public IEnumerable<UserSession> GetSessions() => ProcessExtensionsStatics.GetSessions();
            public uint GetActiveSessionIdenfier() => ProcessExtensionsStatics.GetActiveSessionIdenfier();
            public string GetSecurityIdentifier(uint sessionId) => null;
            public bool IsActualServer() => false;
            public bool IsMultiUserServer() => false;
        }

        [Fact]
        public void The_elevated_runtime_asks_deployment_for_the_update_once()
        {
            var bin = global::Backend.Tests.Hosting.SupervisorTests.BinariesFolder();
            var queue = Path.Combine(bin, ".learningtransport", "Evrania.Deployment");
            // The learning transport keeps each queued message as files in a folder named for the
            // endpoint. This counts the metadata files that name StartUpdate, or returns an empty
            // array while the folder does not exist.
            Func<string[]> updates = () => Directory.Exists(queue) ? Directory.GetFiles(queue, "*.metadata.txt").Where(f => File.ReadAllText(f).Contains("Deployment.Messages.Actions.StartUpdate")).ToArray() : new string[0];
            // The snapshot lets Except pick out only the messages this run added.
            var before = updates();

            var keys = fixture.Api.GetEncodedEncryptionKeys();
            // The encoded keys are passed as the runtime's single argument; UseShellExecute must
            // be false for the process to be started directly under mono.
            var elevated = Process.Start(new ProcessStartInfo("mono", Path.Combine(bin, "Container.Elevated.Runtime.exe") + " " + keys) { WorkingDirectory = bin, UseShellExecute = false });
            try
            {
                Assert.True(elevated.WaitForExit(60000), "the elevated runtime did not end");
                Assert.Equal(0, elevated.ExitCode);
                // Exactly one new StartUpdate must be queued; two would fail just as none would.
                Assert.Single(updates().Except(before));
            }
            finally
            {
                // Nothing here installs that update.
                foreach (var update in updates().Except(before))
                    File.Delete(update);
            }
        }

        [Fact]
        public void A_user_s_enrolment_cookie_is_written_and_reported()
        {
            var chrome = Path.Combine(ApiFixture.SystemRoot, "opt/google/chrome/chrome");
            Directory.CreateDirectory(Path.GetDirectoryName(chrome));
            File.WriteAllText(chrome, "");
            var user = new TestUser();
            // One TestUser object fills both of Initialise's parameters.
            provider.Initialise(user, user);
            var session = ProcessExtensionsStatics.GetSessions().First();
            // An empty principal is applied first, so the following call has a previous state to
            // differ from.
            provider.UpdatePrincipal(new List<global::Deployment.Services.Entities.DispositionInfo>(), new List<global::Deployment.Services.Entities.IdentityData>());
            // A user who was not there before is a change, so the user's cookies are asked for.
            Assert.True(provider.UpdatePrincipal(new List<global::Deployment.Services.Entities.DispositionInfo>(), new List<global::Deployment.Services.Entities.IdentityData>
            {
                // The identity is tied to a real session identifier, so it matches a session the
                // provider can find.
                new global::Deployment.Services.Entities.IdentityData { SecurityIdentifier = "user-sid", SessionIdentifier = session.SessionIdentifier, RemoteEmailAddress = "alice@example.com" }
            }));

            var before = AnyMessageHandler.Received.Count;
            // A value may hold '=' (base64 padding).
            Assert.Equal("YWJj=", EnrollmentCookie.ParseCookieString("EvraniaEnrolment=YWJj=; HttpOnly; path=/; domain=.evrania.com; expires=Sat, 13 Feb 2027 10:00:00 GMT").Value);
            // Only the name=value part before the first ';' becomes the value; the attributes
            // after it are not part of Value.
            var cookie = EnrollmentCookie.ParseCookieString("EvraniaEnrolment=abc123; HttpOnly; path=/; domain=.evrania.com; expires=Sat, 13 Feb 2027 10:00:00 GMT");
            // The cookies are keyed by the email address given to the identity above, which links
            // them to that user's security identifier.
            Api.Send<EnrollmentCookieReceived>(Endpoint, m => m.UserCookies = new Dictionary<string, EnrollmentCookie> { ["alice@example.com"] = cookie }).Wait();

            Assert.True(Wait.Until(() => AnyMessageHandler.Received.Skip(before).Any(r => r.Endpoint == ApiFixture.Frontend && r.Message is UserEnrollmentUpdated updated && updated.User == "user-sid" && updated.ChromeEnrolled == true)), "the enrolment was not reported");
            // The cookie file in the temp home holds the name and value separated by a tab.
            Assert.Contains("EvraniaEnrolment\tabc123", File.ReadAllText(Path.Combine(user.Home, ".config/google-chrome", global::Deployment.Services.Frameworks.SupportedBrowser.CookieFileName)));
            // The frontend is sent the raw cookie string for the same user, addressed by security
            // identifier.
            Assert.True(Wait.Until(() => AnyMessageHandler.Received.Skip(before).Any(r => r.Endpoint == ApiFixture.Frontend && r.Message is IEAddCookieRequest ie && ie.User == "user-sid" && ie.Cookie.StartsWith("EvraniaEnrolment=abc123"))));
        }
    }
}

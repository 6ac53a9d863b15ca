/*
 * Exercises the remediation provider resolved from the Api fixture's Remediation container. It
 * covers settings and hashes arriving, a scan that deletes a matching file and reports it, a scan
 * that fails, and a refused report being kept and sent again. Tasks are called directly through
 * RunAndWait, and their effects are polled for: a report file from ApiFixture.Received, messages
 * in AnyMessageHandler's queue and the provider's Data. TestUser points the user's folder at a
 * temporary folder and the container process at this process. Tests that change the provider's
 * principal data restore it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autofac;
using Backend.Tests.ApiServices;
using Backend.Tests.Infrastructure;
using Frontend.Messages.Actions;
using Infrastructure.Services.Extensions.Process;
using Infrastructure.Services.Frameworks.Impersonator;
using Remediation.Services.Entities;
using Remediation.Services.Interfaces;
using Xunit;

namespace Backend.Tests.RemediationServices
{
    /// <summary>
    /// The "Api" collection supplies the ApiFixture shared by these tests.
    /// </summary>
    [Collection("Api")]
    public class RemediationTests
    {
        private readonly ApiFixture fixture;
        private readonly IProvideRemediation provider;
        /// <summary>
        /// xUnit constructs the class once per test, so each test gets its own temporary folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "remediation-" + Guid.NewGuid().ToString("N"));

        public RemediationTests(ApiFixture fixture)
        {
            this.fixture = fixture;
            provider = fixture.Remediation.Registry.Resolve<IProvideRemediation>();
            // The test files go in Downloads beneath the user's folder.
            Directory.CreateDirectory(Path.Combine(folder, "Downloads"));
        }

        /// <summary>The user's folder is the test's own; the user's process is this one.</summary>
        private class TestUser : IUserImpersonator, IProcessExtension
        {
            private readonly string folder;

            public TestUser(string folder)
            {
                this.folder = folder;
            }

            /// <summary>
            /// The process id is ignored; the test folder is the only user path.
            /// </summary>
            public List<string> GetUserPaths(int processId) => new List<string> { folder };
            /// <summary>
            /// Any process name yields this test process as the container process.
            /// </summary>
            public Process[] GetContainerProcesses(string processName) => new[] { Process.GetCurrentProcess() };
            public IEnumerable<UserSession> GetSessions() => ProcessExtensionsStatics.GetSessions();
            public uint GetActiveSessionIdenfier() => ProcessExtensionsStatics.GetActiveSessionIdenfier();
            public string GetSecurityIdentifier(uint sessionId) => null;
            public bool IsActualServer() => false;
            public bool IsMultiUserServer() => false;
        }

        /// <summary>
        /// Runs what a task runs. (The test process shares one Quartz scheduler among its
        /// environments, and the Api's owns its job factory, so the Remediation tasks are not fired
        /// through it here.)
        /// </summary>
        private static void RunAndWait(Action task, Func<bool> done, string what)
        {
            // The task runs synchronously on the test thread, and its effects are then polled for
            // up to 30 s.
            task();
            Assert.True(Wait.Until(done), what);
        }

        [Fact]
        public void The_settings_turn_remediation_on_and_the_hashes_are_fetched()
        {
            Assert.True(Wait.Until(() => provider.Data.Settings.EnableFileRemediation && provider.Data.Settings.EnableFileRemediationToasts), "the settings did not arrive");

            // Clearing first means the key can only reappear through GetHashes.
            provider.Data.ScanData.Clear();
            RunAndWait(provider.GetHashes, () => provider.Data.ScanData.ContainsKey("****ALL****"), "the hashes did not arrive");
            // Single requires exactly one hash entry under that value.
            Assert.Equal("INC-ALL-1", provider.Data.ScanData["****ALL****"].TryGetValue("9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08").Single().IncidentId);
        }

        [Fact]
        public void A_matching_file_is_removed_its_twin_in_size_kept_and_the_results_reported()
        {
            var user = new TestUser(folder);
            // One TestUser serves as both impersonator and process extension.
            provider.Initialise(user, null, null, user);
            provider.UpdateSettings(true, true);
            var hashes = new HashCollection(null);
            // Both test files are 4 bytes long, matching FileSize, but only the first is expected
            // to match the hash, so the scan has to compare content and not size.
            hashes.Add(new HashInfo { HashType = "SHA256", Hash = "9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08", FileSize = 4, Expired = DateTime.UtcNow.AddDays(1), IncidentId = "INC-ALL-1" });
            provider.UpdateScanData(new Dictionary<string, HashCollection> { ["****ALL****"] = hashes });
            var session = ProcessExtensionsStatics.GetSessions().First();
            // The identity is tied to the first session; its email address appears in the report
            // and the toast.
            provider.UpdatePrincipal(new List<DispositionInfo>(), new List<IdentityData> { new IdentityData { SessionIdentifier = session.SessionIdentifier, RemoteEmailAddress = "alice@example.com" } });

            var bad = Path.Combine(folder, "Downloads", "invoice.exe");
            var twin = Path.Combine(folder, "Downloads", "notes.txt");
            File.WriteAllText(bad, "test");
            File.WriteAllText(twin, "abcd");
            var reports = ApiFixture.Received("remediation-results.json");
            // Deleting the received file first means its appearance proves a new report was sent.
            File.Delete(reports);
            // Only messages received after this count are checked for the toast.
            var before = AnyMessageHandler.Received.Count;

            RunAndWait(provider.ScanForHashes, () => File.Exists(reports), "no report reached the cloud");

            Assert.False(File.Exists(bad));
            Assert.True(File.Exists(twin));
            var report = File.ReadAllText(reports);
            Assert.Contains("\"deviceUser\":\"alice@example.com\"", report);
            Assert.Contains("\"remediationResult\":\"success\"", report);
            Assert.Contains("\"filename\":\"invoice.exe\"", report);
            // The toast must reach the Frontend endpoint naming the user and the removed file.
            Assert.True(Wait.Until(() => AnyMessageHandler.Received.Skip(before).Any(r => r.Endpoint == ApiFixture.Frontend && r.Message is DisplayRemediationToast toast && toast.User == "alice@example.com" && toast.Content == "invoice.exe")), "no toast was shown");
        }

        [Fact]
        public void A_scan_that_fails_tells_its_caller()
        {
            var user = new TestUser(folder);
            provider.Initialise(user, null, null, user);
            var session = ProcessExtensionsStatics.GetSessions().First();
            var identities = new List<IdentityData> { new IdentityData { SessionIdentifier = session.SessionIdentifier, RemoteEmailAddress = "alice@example.com" } };
            // Null dispositions make the scan throw.
            provider.UpdatePrincipal(null, identities);
            try
            {
                Assert.ThrowsAny<Exception>(() => provider.ScanForHashes());
            }
            finally
            {
                // Restores an empty disposition list so later tests using the same provider can
                // scan.
                provider.UpdatePrincipal(new List<DispositionInfo>(), identities);
            }
        }

        [Fact]
        public void A_report_the_cloud_refuses_is_kept_and_sent_again()
        {
            provider.UpdateResultData(new Dictionary<string, List<RemediationResult>>());
            // The test expects the report for this user to be refused, after which its results
            // appear in CachedResults.
            var refused = new Dictionary<string, List<RemediationResult>>
            {
                ["mallory"] = new List<RemediationResult> { new RemediationResult { Hash = "ABC", HashType = "SHA256", Result = ResultStates.NotFound, RemediatedOn = DateTime.UtcNow, Incident = "INC-9" } }
            };

            provider.RemediationReport(refused).Wait();
            Assert.True(Wait.Until(() => provider.Data.CachedResults.ContainsKey("mallory")), "the refused results were not kept");

            var reports = ApiFixture.Received("remediation-results.json");
            File.Delete(reports);
            // Even with no new results, the cached results for the refused user are sent again.
            provider.RemediationReport(new Dictionary<string, List<RemediationResult>>()).Wait();
            Assert.True(Wait.Until(() => File.Exists(reports)));
            Assert.Contains("\"deviceUser\":\"mallory\"", File.ReadAllText(reports));
        }
    }
}

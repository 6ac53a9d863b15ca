using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Api.Services.Environment;
using Autofac;
using Api.Services.Interfaces;
using Api.Services.Providers;
using Backend.Tests.Infrastructure;
using Infrastructure.Services.Extensions.Process;
using Xunit;

namespace Backend.Tests.ApiServices
{
    /// <summary>
    /// The cloud API stand-in, the Api, Diagnostics and Remediation containers' environments as
    /// Container.Runtime builds them, and the endpoints they talk to (Dns, Deployment, the user's
    /// Frontend, and an endpoint that asks the Api things),
    /// started once for the Api tests.
    /// </summary>
    public class ApiFixture : IDisposable
    {
        public static readonly string Frontend = "Evrania.Frontend-" + System.Security.Principal.WindowsIdentity.GetCurrent().Name.SanitizeUserName();
        public static readonly string[] ReceiverNames = { "Evrania.Dns", "Evrania.Deployment", "Evrania.Asker", Frontend };

        private readonly Process cloud;
        private readonly TestEnvironment[] receivers;

        public ApiFixture()
        {
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            if (Directory.Exists(Path.Combine(baseDirectory, "States")))
                foreach (var state in Directory.GetFiles(Path.Combine(baseDirectory, "States"), "Evrania.*"))
                    File.Delete(state);

            cloud = Process.Start(new ProcessStartInfo("mono", Path.Combine(baseDirectory, "CloudApi.exe")) { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.True(Wait.Until(Listening, 20), "the cloud API stand-in did not start");

            Api = new ApiEnvironment("Evrania.Api", null, null, null);
            var keys = Api.GetEncodedEncryptionKeys().Split(' ');
            receivers = ReceiverNames.Select(name => new TestEnvironment(name, keys[0], keys[1], keys[2])).ToArray();
            foreach (var receiver in receivers)
                receiver.Initialise();
            Diagnostics = new global::Diagnostics.Services.Environment.DiagnosticsEnvironment("Evrania.Diagnostics", keys[0], keys[1], keys[2]);
            Diagnostics.Initialise();
            Remediation = new global::Remediation.Services.Environment.RemediationEnvironment("Evrania.Remediation", keys[0], keys[1], keys[2]);
            Remediation.Initialise();
            // The recorder above stands at Evrania.Dns; the Dns container is tested at its own endpoint.
            Dns = new global::Dns.Services.Environment.DnsEnvironment("Evrania.DnsUnderTest", keys[0], keys[1], keys[2]);
            Dns.Initialise();
            // The Deployment container's machine paths (browsers and their policies) are in a folder of the test's.
            File.WriteAllText(Path.Combine(baseDirectory, "Deployment.Services.settings"), "Deployment.SystemRoot=" + SystemRoot + "\n");
            Deployment = new global::Deployment.Services.Environment.DeploymentEnvironment("Evrania.DeploymentUnderTest", keys[0], keys[1], keys[2]);
            Deployment.Initialise();

            // Quartz gives every environment of a process the one default scheduler, which the
            // receivers have started; it waits until the Api environment starts it again, as the
            // only scheduler user in its own process would.
            receivers.Last().Scheduler.Standby().Wait();
            Api.Initialise();
            Provider = Api.Registry.Resolve<IProvideCommunication>();
        }

        public ApiEnvironment Api { get; }

        public global::Diagnostics.Services.Environment.DiagnosticsEnvironment Diagnostics { get; }

        public global::Remediation.Services.Environment.RemediationEnvironment Remediation { get; }

        public global::Dns.Services.Environment.DnsEnvironment Dns { get; }

        public global::Deployment.Services.Environment.DeploymentEnvironment Deployment { get; }

        public static readonly string SystemRoot = Path.Combine(Path.GetTempPath(), "deployment-root-" + Guid.NewGuid().ToString("N"));

        /// <summary>The user's frontend, which sends the Api its requests.</summary>
        public TestEnvironment UserFrontend => receivers.Last();

        public System.Collections.Generic.Dictionary<string, TestEnvironment> Receivers => receivers.ToDictionary(r => r.EndpointName);

        public IProvideCommunication Provider { get; }

        public CommunicationProvider Communication => (CommunicationProvider)Provider;

        public static string Received(string file) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloudApi.Received", file);

        private static bool Listening()
        {
            try
            {
                using (new TcpClient("127.0.0.1", 5189))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            Api.Scheduler.Shutdown().Wait();
            Api.MessageBus?.Stop().Wait();
            Diagnostics.MessageBus?.Stop().Wait();
            Remediation.MessageBus?.Stop().Wait();
            Dns.MessageBus?.Stop().Wait();
            Deployment.MessageBus?.Stop().Wait();
            foreach (var receiver in receivers)
                receiver.MessageBus?.Stop().Wait();
            if (!cloud.HasExited) cloud.Kill();
        }
    }

    [CollectionDefinition("Api")]
    public class ApiCollection : ICollectionFixture<ApiFixture>
    {
    }
}

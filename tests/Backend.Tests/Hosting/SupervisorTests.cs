/*
 * Launches the built Supervisor.Runtime.exe and Container.Runtime.exe under mono and watches them
 * from outside by scanning process command lines. The binaries are found by walking up to
 * Backend.sln. A container counts as belonging to a supervisor when its command line carries six
 * arguments after Container.Runtime.exe and the last one is that supervisor's pid. The tests cover
 * startup, command bus pipes, restart after a kill, SIGTERM shutdown, a container exiting when its
 * environment fails, start retries when the container program is missing, and a logon handled by a
 * Host running in the test process. Each test kills what it launched in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Backend.Tests.Infrastructure;
using Infrastructure.Services.Extensions.Process;
using NServiceBus;
using Xunit;

namespace Backend.Tests.Hosting
{
    [Collection("Environments")]
    public class SupervisorTests
    {
        /// <summary>
        /// The endpoints are compared as a sorted set against the first argument of each started
        /// container.
        /// </summary>
        static readonly string[] Endpoints = { "Evrania.Diagnostics", "Evrania.Api", "Evrania.Dns", "Evrania.Deployment", "Evrania.Remediation", "Evrania.Frontend" };

        /// <summary>The program's binaries folder, bin/ beside Backend.sln.</summary>
        internal static string BinariesFolder()
        {
            // Climbs parent folders until one holds Backend.sln; if no ancestor does, Parent
            // eventually becomes null and reading FullName throws.
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "Backend.sln"))) folder = folder.Parent;
            return Path.Combine(folder.FullName, "bin");
        }

        /// <summary>The arguments of each running container of a supervisor, as Main receives them.</summary>
        static string[][] Containers(int supervisorPid) =>
            ContainerProcesses()
                .Select(p => p.GetArguments().Split(' '))
                .Select(a => a.SkipWhile(t => !t.EndsWith("Container.Runtime.exe")).Skip(1).ToArray())
                .Where(a => a.Length == 6 && a[5] == supervisorPid.ToString())
                .ToArray();

        /// <summary>
        /// The trailing space matches only command lines that carry arguments after the container
        /// program.
        /// </summary>
        static Process[] ContainerProcesses() => Process.GetProcesses().Where(p => p.GetArguments().Contains("Container.Runtime.exe ")).ToArray();

        [Fact]
        public void The_supervisor_starts_a_container_per_endpoint_restarts_a_killed_one_and_stops_them_all()
        {
            var bin = BinariesFolder();
            // Standard output is redirected and drained by an empty handler, so a full output pipe
            // can never stall the supervisor.
            var supervisor = Process.Start(new ProcessStartInfo("mono", Path.Combine(bin, "Supervisor.Runtime.exe")) { WorkingDirectory = bin, UseShellExecute = false, RedirectStandardOutput = true });
            supervisor.OutputDataReceived += (s, e) => { };
            supervisor.BeginOutputReadLine();
            try
            {
                // Start: endpoint, console flag, three keys and the supervisor's pid, in the order Host.Initialise reads them.
                Assert.True(Wait.Until(() => Containers(supervisor.Id).Length == Endpoints.Length), "not every container started");
                // A command line such as mono /b/Container.Runtime.exe Evrania.Dns True k1 k2 k3
                // 1234 is split on spaces, and the tokens up to the exe are dropped, which leaves
                // six items with 1234 last.
                var containers = Containers(supervisor.Id);
                Assert.Equal(Endpoints.OrderBy(e => e), containers.Select(a => a[0]).OrderBy(e => e));
                // bool.Parse throws on anything other than True or False, and every flag must be
                // true.
                Assert.All(containers, a => bool.Parse(a[1]));

                // The command bus: the supervisor hosts a pipe for each container process, named after its endpoint and pid.
                Assert.True(Wait.Until(() => ContainerProcesses().Where(p => p.GetArguments().EndsWith(" " + supervisor.Id))
                    .All(p => File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + Endpoints.Single(e => p.GetArguments().Contains(e + " ")) + p.Id)))), "a container has no command bus pipe");

                // Restart.
                var dns = ContainerProcesses().Single(p => p.GetArguments().Contains("Evrania.Dns ") && p.GetArguments().EndsWith(supervisor.Id.ToString()));
                // The replacement is recognised by a different pid with the same endpoint and
                // supervisor pid.
                dns.Kill();
                Assert.True(Wait.Until(() => ContainerProcesses().Any(p => p.Id != dns.Id && p.GetArguments().Contains("Evrania.Dns ") && p.GetArguments().EndsWith(supervisor.Id.ToString()))), "the killed container was not restarted");

                // Stop: SIGTERM ends the supervisor, and its containers follow it.
                Process.Start("kill", supervisor.Id.ToString()).WaitForExit();
                // Waits up to 30 seconds; the check that the containers have gone follows only
                // after the supervisor has exited.
                Assert.True(supervisor.WaitForExit(30000), "the supervisor did not stop");
                Assert.True(Wait.Until(() => Containers(supervisor.Id).Length == 0), "containers outlived the supervisor");
            }
            finally
            {
                // Reached only when an assertion failed before the supervisor stopped, so a
                // failing run leaves no stray supervisor.
                if (!supervisor.HasExited) supervisor.Kill();
            }
        }

        [Fact]
        public void A_container_whose_environment_cannot_start_ends_with_an_error()
        {
            var bin = BinariesFolder();
            // The arguments follow the six-item layout: an endpoint that is not in Endpoints,
            // console flag False, three keys, and this test process's pid as the supervisor pid.
            var container = Process.Start(new ProcessStartInfo("mono", Path.Combine(bin, "Container.Runtime.exe") + " Evrania.Nothing False k1 k2 k3 " + Process.GetCurrentProcess().Id) { WorkingDirectory = bin, UseShellExecute = false, RedirectStandardError = true });
            try
            {
                Assert.True(container.WaitForExit(30000), "the container kept running");
                Assert.Equal(1, container.ExitCode);
                // Standard error is read only after exit, and it must carry the start failure
                // message alongside exit code 1.
                Assert.Contains("could not be started", container.StandardError.ReadToEnd());
            }
            finally
            {
                if (!container.HasExited) container.Kill();
            }
        }

        [Fact]
        public void A_container_that_cannot_be_started_is_tried_again()
        {
            // The binaries without the container program.
            var bin = Path.Combine(Path.GetTempPath(), "bin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(bin);
            // GetFiles is not recursive, so only top-level files are copied, minus the container
            // program.
            foreach (var file in Directory.GetFiles(BinariesFolder()).Where(f => Path.GetFileName(f) != "Container.Runtime.exe"))
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            var supervisor = Process.Start(new ProcessStartInfo("mono", Path.Combine(bin, "Supervisor.Runtime.exe")) { WorkingDirectory = bin, UseShellExecute = false, RedirectStandardOutput = true });
            supervisor.OutputDataReceived += (s, e) => { };
            supervisor.BeginOutputReadLine();
            try
            {
                var logs = Path.Combine(bin, "Logs");
                // The supervisor runs from the copy, so its logs land under that copy's Logs
                // folder, and the retry line is expected for Evrania.Api.
                Assert.True(Wait.Until(() => Directory.Exists(logs) && Directory.GetFiles(logs, "Evrania.Supervisor-*.log").Any(f => ReadShared(f).Contains("Failed to start container Evrania.Api, retrying"))), "the failed start is not tried again");
            }
            finally
            {
                if (!supervisor.HasExited) supervisor.Kill();
                // Waiting for exit before the recursive delete keeps the supervisor from still
                // holding the copied files open.
                supervisor.WaitForExit();
                Directory.Delete(bin, true);
            }
        }

        static string ReadShared(string file)
        {
            // FileShare.ReadWrite lets the file be opened while the running process still has it
            // open for writing.
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        class Logon : Topshelf.SessionChangedArguments
        {
            public Topshelf.SessionChangeReasonCode ReasonCode => Topshelf.SessionChangeReasonCode.SessionLogon;

            /// <summary>
            /// The Api log line checked later must carry this same identifier, 1.
            /// </summary>
            public int SessionId => 1;
        }

        [Fact]
        public void A_logon_starts_a_frontend_for_the_session_and_tells_the_api()
        {
            // The Host runs inside this test process, so its containers end their command lines
            // with this pid.
            var own = Process.GetCurrentProcess().Id.ToString();
            var host = new global::Supervisor.Runtime.Hosting.Host();
            host.Initialise();
            try
            {
                Func<int> frontends = () => ContainerProcesses().Count(p => p.GetArguments().Contains("Evrania.Frontend ") && p.GetArguments().EndsWith(" " + own));
                // Before any session event, only the frontend of the already logged-on user should
                // exist.
                Assert.True(Wait.Until(() => frontends() == 1), "the frontend of the logged-on user did not start");

                host.SessionChanged(new Logon());

                Assert.True(Wait.Until(() => frontends() == 2), "no frontend started for the new logon session");
                // The message waits in the Api's queue, or the Api container has taken it already.
                var api = Path.Combine(MsmqTransport.StorageDirectory, "Evrania.Api");
                // Path.Combine with a single argument returns it unchanged.
                var apiLogs = Path.Combine(global::Infrastructure.Services.Frameworks.Constants.LogsDirectory);
                // Either outcome counts: the SessionUpdated message is still in the Api queue's
                // metadata files, or the Api has already logged handling session 1's logon.
                Assert.True(Wait.Until(() => Directory.GetFiles(api, "*.metadata.txt").Any(f => File.ReadAllText(f).Contains("Supervisor.Messages.Events.SessionUpdated"))
                    || Directory.GetFiles(apiLogs, "Evrania.Api-*.log").Any(f => ReadShared(f).Contains("Handle.SessionUpdated - Message received with identifier: 1 and state: SessionLogon"))), "SessionUpdated was not sent to the Api");
            }
            finally
            {
                host.Stop();
                // Containers started by the in-process Host are killed directly after Stop, so
                // none outlive the test.
                foreach (var container in ContainerProcesses().Where(p => p.GetArguments().EndsWith(" " + own)))
                    container.Kill();
            }
        }
    }
}

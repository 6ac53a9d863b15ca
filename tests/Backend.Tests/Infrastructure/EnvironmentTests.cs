/*
 * Exercises TestEnvironment end to end. Construction must create the log file, log4net appenders,
 * settings and cache, and Initialise must start the bus and the Quartz scheduler. Messages sent
 * between two environments must be encrypted on disk and handled once the receiver shares the
 * sender's keys, and recoverably failing jobs must be retried at the retry strategy's interval.
 * The tests run in the non-parallel "Environments" collection because they rely on process-wide
 * state: the log4net repository, static counters and queues, and transport storage.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Backend.Tests.Infrastructure.Actions;
using Infrastructure.Services.Frameworks;
using log4net.Appender;
using NServiceBus;
using Xunit;

namespace Backend.Tests.Infrastructure
{
    /// <summary>
    /// MessageContractTests joins the same collection, so neither class runs alongside the other.
    /// </summary>
    [Collection("Environments")]
    public class EnvironmentTests
    {
        [Fact]
        public void An_environment_constructs_with_logging_settings_and_cache()
        {
            var environment = new TestEnvironment("Evrania.Construct");

            // Log files are named after the environment followed by a dash.
            Assert.NotEmpty(Directory.GetFiles(Constants.LogsDirectory, "Evrania.Construct-*.log"));
            // The settings file beside the binaries lowers the console threshold.
            var console = log4net.LogManager.GetRepository().GetAppenders().OfType<ManagedColoredConsoleAppender>().First();
            Assert.Equal(log4net.Core.Level.Warn, console.Threshold);
            Assert.Equal(42, environment.Settings.Get<int>("Tests.Count"));
            Assert.Equal(new[] { "1", "2" }, environment.Settings.Get<System.Collections.Generic.IList<string>>("Tests.Numbers"));
            // No "Tests.Missing" setting exists, so the supplied default comes back.
            Assert.Equal("fallback", environment.Settings.Get("Tests.Missing", "fallback"));
            Assert.NotNull(environment.Cache);
        }

        [Fact]
        public void Initialise_starts_the_bus_and_the_scheduler_and_a_scheduled_task_runs()
        {
            // Every takes milliseconds, so CountingTask is due every 200 ms.
            var environment = new TestEnvironment("Evrania.Scheduled", configureScheduler: e => e.Every<CountingTask>(200));
            environment.Initialise();
            try
            {
                Assert.NotNull(environment.MessageBus);
                Assert.True(environment.Scheduler.IsStarted);
                // Runs is static and never reset, so the count includes runs from any earlier
                // environment in the process.
                Assert.True(Wait.Until(() => CountingTask.Runs >= 2), "the scheduled task did not run repeatedly");
            }
            finally
            {
                // Stopping in finally keeps a failed assertion from leaving the scheduler and
                // endpoint running into the next test of the collection.
                environment.Scheduler.Shutdown().Wait();
                environment.MessageBus.Stop().Wait();
            }
        }

        [Fact]
        public void A_message_travels_encrypted_and_arrives_decrypted_at_an_environment_with_the_same_keys()
        {
            // Only the sender starts here; the receiver is created later, so sent messages stay in
            // its queue storage where they can be inspected.
            var sender = new TestEnvironment("Evrania.Sender");
            sender.Initialise();
            TestEnvironment receiver = null;
            try
            {
                var text = "secret-" + Guid.NewGuid();
                // The receiver's message bodies sit in a ".bodies" folder; the snapshot excludes
                // files left over from earlier runs.
                var bodies = Path.Combine(MsmqTransport.StorageDirectory, "Evrania.Receiver", ".bodies");
                var before = Directory.Exists(bodies) ? Directory.GetFiles(bodies) : new string[0];
                // Sending the same text twice provides two ciphertexts of one plaintext to
                // compare.
                sender.MessageBus.Send<Ping>("Evrania.Receiver", p => p.Text = text).Wait();
                sender.MessageBus.Send<Ping>("Evrania.Receiver", p => p.Text = text).Wait();

                // The receiver is not running yet, so the messages wait in its queue as sent.
                Assert.True(Wait.Until(() => Directory.Exists(bodies) && Directory.GetFiles(bodies).Except(before).Count() == 2));
                var sent = Directory.GetFiles(bodies).Except(before).Select(File.ReadAllBytes).ToArray();
                // The raw bodies read as UTF-8 must not contain the plaintext.
                Assert.DoesNotContain(sent, b => Encoding.UTF8.GetString(b).Contains(text));
                // The same message encrypts differently each time.
                Assert.NotEqual(Convert.ToBase64String(sent[0]), Convert.ToBase64String(sent[1]));

                // The encoded keys are three space-separated parts, passed as k1, k2 and k3, so
                // the receiver decrypts with the sender's keys.
                var keys = sender.GetEncodedEncryptionKeys().Split(' ');
                receiver = new TestEnvironment("Evrania.Receiver", keys[0], keys[1], keys[2]);
                receiver.Initialise();

                Assert.True(Wait.Until(() => PingHandler.Received.ContainsKey(text)), "the message was not handled");
                // PingHandler stores the UserIdent header, which must equal the account this test
                // process runs under.
                Assert.Equal(System.Security.Principal.WindowsIdentity.GetCurrent().Name, PingHandler.Received[text]);
            }
            finally
            {
                sender.MessageBus.Stop().Wait();
                // The receiver is null if a failure happened before it was created, hence the
                // null-conditional calls.
                receiver?.MessageBus?.Stop().Wait();
            }
        }

        [Fact]
        public void A_task_that_fails_recoverably_is_retried_at_the_strategy_interval_not_its_own()
        {
            // Both jobs are scheduled hourly, so any run after the first within the test must come
            // from a retry.
            var environment = new TestEnvironment("Evrania.Retry", configureScheduler: e =>
            {
                e.EverySeconds<RecoverableFailingJob>(3600);
                e.EverySeconds<RecoverableFailingTask>(3600);
            });
            environment.Initialise();
            try
            {
                // Retries follow 1 s, then 2 s; the job's own interval is an hour.
                Assert.True(Wait.Until(() => RecoverableFailingJob.Runs.Count >= 3, 20), "the failing job was not retried");
                var runs = RecoverableFailingJob.Runs.ToArray();
                // Example: runs[0] is the first attempt, runs[1] follows about 1 s later and
                // runs[2] about 2 s after that, so this gap is near 2 s and the range allows
                // scheduling slack; an hourly interval would give 3600 s.
                Assert.InRange((runs[2] - runs[1]).TotalSeconds, 1.5, 5);
                // A task's failure reaches the scheduler too.
                Assert.True(Wait.Until(() => RecoverableFailingTask.Runs >= 2, 10), "the failing task was not retried");
            }
            finally
            {
                environment.Scheduler.Shutdown().Wait();
                environment.MessageBus.Stop().Wait();
            }
        }
    }

    /// <summary>
    /// DisableParallelization also keeps this collection from running in parallel with any other
    /// collection.
    /// </summary>
    [CollectionDefinition("Environments", DisableParallelization = true)]
    public class EnvironmentsCollection
    {
    }
}

/*
 * Builds a service-style environment for the test assembly and lets each test add scheduled jobs
 * through a callback. The callback passed to the constructor runs when the base calls
 * OnConfigureScheduler, and it adds jobs with Every or EverySeconds. The job types are registered
 * in the Autofac container in OnConfigureRegistry. The jobs, tasks and handler here record into
 * static fields, which tests poll with Wait.Until and which persist across environments in the
 * process.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Backend.Tests.Infrastructure.Actions;
using Infrastructure.Services.Environments;
using Infrastructure.Services.Exceptions;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Tasks;
using NServiceBus;
using Quartz;

namespace Backend.Tests.Infrastructure
{
    /// <summary>An environment of the test assembly, built as a service environment is.</summary>
    public class TestEnvironment : EnvironmentBase
    {
        /// <summary>
        /// k1 to k3 default to null; tests pass the parts of another environment's encoded keys
        /// here so both can read each other's messages.
        /// </summary>
        public TestEnvironment(string name, string k1 = null, string k2 = null, string k3 = null, Action<TestEnvironment> configureScheduler = null)
            : base(name, k1, k2, k3)
        {
            ConfigureScheduler = configureScheduler;
        }

        private Action<TestEnvironment> ConfigureScheduler { get; }

        public override string ServiceAssemblyFileName => "Backend.Tests";

        /// <summary>
        /// Tests call Every (milliseconds) and EverySeconds (seconds) from the configureScheduler
        /// callback.
        /// </summary>
        public void Every<T>(int milliseconds) where T : IJob => ScheduleFastTask<T>(milliseconds);

        public void EverySeconds<T>(int seconds) where T : IJob => ScheduleTask<T>(seconds);

        protected override void OnConfigureRegistry(ContainerBuilder builder)
        {
            // Each job type a test schedules is registered here, both the TaskBase subclasses and
            // the plain IJob.
            builder.RegisterType<CountingTask>().AsSelf();
            builder.RegisterType<RecoverableFailingJob>().AsSelf();
            builder.RegisterType<RecoverableFailingTask>().AsSelf();
        }

        /// <summary>
        /// With no callback, no jobs are added.
        /// </summary>
        protected override void OnConfigureScheduler() => ConfigureScheduler?.Invoke(this);
    }

    public class CountingTask : TaskBase
    {
        /// <summary>
        /// Incremented with Interlocked because scheduler threads write it while the test thread
        /// reads it.
        /// </summary>
        public static int Runs;

        public CountingTask(IDefineEnvironment environment) : base(environment)
        {
        }

        protected override void OnExecute() => Interlocked.Increment(ref Runs);
    }

    /// <summary>Fails recoverably on every run, recording when it ran.</summary>
    public class RecoverableFailingJob : IJob
    {
        /// <summary>
        /// UTC timestamps in run order let tests measure the gap between successive attempts.
        /// </summary>
        public static readonly ConcurrentQueue<DateTime> Runs = new ConcurrentQueue<DateTime>();

        public Task Execute(IJobExecutionContext context)
        {
            Runs.Enqueue(DateTime.UtcNow);
            // The run is recorded before throwing, so every attempt is counted even though each
            // one fails.
            throw new RecoverableException("not yet");
        }
    }

    public class RecoverableFailingTask : TaskBase
    {
        public static int Runs;

        public RecoverableFailingTask(IDefineEnvironment environment) : base(environment)
        {
        }

        protected override void OnExecute()
        {
            // Counted before throwing so that each retried attempt shows up.
            Interlocked.Increment(ref Runs);
            throw new RecoverableException("not yet");
        }
    }

    public class PingHandler : IHandleMessages<Ping>
    {
        /// <summary>
        /// Maps message text to the UserIdent header value; tests use unique text as the key.
        /// </summary>
        public static readonly ConcurrentDictionary<string, string> Received = new ConcurrentDictionary<string, string>();

        public Task Handle(Ping message, IMessageHandlerContext context)
        {
            // The indexer throws for a message without the header, so such a message is not
            // recorded.
            Received[message.Text] = context.MessageHeaders["Evrania.Services.UserIdent"];
            return Task.CompletedTask;
        }
    }
}

namespace Backend.Tests.Infrastructure.Actions
{
    /// <summary>
    /// Declared as an interface; tests send it with Send&lt;Ping&gt; and a callback that sets Text.
    /// </summary>
    public interface Ping
    {
        string Text { get; set; }
    }
}

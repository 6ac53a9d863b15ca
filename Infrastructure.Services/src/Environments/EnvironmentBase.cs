/*
 * Sets up a hosted service environment for a message bus endpoint. The constructor prepares
 * encryption keys and then, unless the instance is temporary, configures logging, settings,
 * caching and log thresholds in that order. Initialise must be called next: it builds the Autofac
 * container, creates the Quartz scheduler that resolves jobs from it, runs OnStarting, then
 * configures and starts the NServiceBus endpoint, runs OnStarted and only then starts the
 * scheduler. Subclasses plug in through the virtual hooks and the task scheduling methods. Stop
 * runs OnStopping, shuts the scheduler and endpoint down in the background and, unless the options
 * disable it, exits the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using Infrastructure.Messages.Entities;
using Infrastructure.Services.Entities;
using Infrastructure.Services.Extensions.Process;
using Infrastructure.Services.Features.Encryption;
using Infrastructure.Services.Features.MultiUser;
using Infrastructure.Services.Frameworks;
using Infrastructure.Services.Frameworks.Settings;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Logging;
using Infrastructure.Services.Providers;
using Infrastructure.Services.Tasks;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using NServiceBus;
using NServiceBus.Logging;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Quartz.Spi;

namespace Infrastructure.Services.Environments
{
    public abstract class EnvironmentBase : IDefineEnvironment
    {
        /// <summary>
        /// Holds exactly three keys, either built from the constructor strings or freshly
        /// generated. Their order matters: the first key's identifier is passed to the encryption
        /// provider alongside the full list.
        /// </summary>
        private readonly List<EncryptionKey> _encryptionKeys;

        public EnvironmentBase(string name, string k1, string k2, string k3, bool multiUser = false, bool temporary = false)
        {
            Diagnostics = new DiagnosticsProvider(this);
            // In multi-user mode the sanitized Windows account name is appended after a dash.
            // EndpointName also names the log file, the cache repository and the instance
            // identifier, so each user gets separate ones.
            EndpointName = multiUser ? name + "-" + System.Security.Principal.WindowsIdentity.GetCurrent().Name.SanitizeUserName() : name;
            EndpointConfiguration = new EndpointConfiguration(EndpointName);
            Options = new EnvironmentOptions();
            _encryptionKeys = new List<EncryptionKey>();

            // If any one of the three strings is null or empty, all three are ignored and three
            // new AES keys with GUID identifiers are generated. These exist only in this process,
            // so GetEncodedEncryptionKeys is how they can be read out.
            if (string.IsNullOrEmpty(k1) || string.IsNullOrEmpty(k2) || string.IsNullOrEmpty(k3))
            {
                for (var i = 0; i < 3; i++)
                    using (var aes = Aes.Create())
                        _encryptionKeys.Add(new EncryptionKey(Guid.NewGuid().ToString(), aes.Key, aes.IV));
            }
            else
            {
                _encryptionKeys.Add(new EncryptionKey(k1));
                _encryptionKeys.Add(new EncryptionKey(k2));
                _encryptionKeys.Add(new EncryptionKey(k3));
            }

            // A temporary instance stops here, so Settings and Cache stay null and no log
            // appenders are configured.
            if (temporary) return;

            // Logging comes first so the later steps can log. Settings must come before
            // OverrideLoggingThresholds, which reads them.
            ConfigureLogging();
            ConfigureSettings();
            ConfigureCaching();
            OverrideLoggingThresholds();

            // The path is relative to the working directory. With the default null name it is just
            // ".dll", so normally the version is only logged when a subclass names its assembly.
            if (File.Exists($"{ServiceAssemblyFileName}.dll"))
                Log.Info($"EnvironmentBase - Version information: {FileVersionInfo.GetVersionInfo($"{ServiceAssemblyFileName}.dll").ProductVersion}");
        }

        protected EnvironmentOptions Options { get; set; }

        #region Properties

        /// <summary>
        /// A logger is looked up on each access, keyed by the runtime type, so entries carry the
        /// subclass name.
        /// </summary>
        public ILog Log => LogManager.GetLogger(GetType());
        public IProvideSettings Settings { get; set; }
        public IProvideDiagnostics Diagnostics { get; set; }
        public IContainer Registry { get; set; }
        public IScheduler Scheduler { get; set; }
        public IProvideCaching Cache { get; set; }
        public IEndpointInstance MessageBus { get; set; }
        public virtual string ServiceAssemblyFileName => null;
        public string EndpointName { get; set; }

        private EndpointConfiguration EndpointConfiguration { get; set; }

        #endregion

        /// <summary>
        /// The registry must exist before the scheduler, whose job factory is resolved from it, and
        /// before the bus, which reuses it as its container. OnStarting runs once the scheduler
        /// exists, so hooks can schedule tasks before any of them can fire.
        /// </summary>
        public void Initialise()
        {
            CreateRegistry();
            CreateScheduler();
            OnStarting();
            StartMessageBus();
        }

        public void Stop()
        {
            Log.Info("EnvironmentBase - Stop");
            OnStopping();

            // The shutdown runs on an unawaited task, so Stop returns before the scheduler and bus
            // have stopped.
            Task.Run(async () =>
            {
                // Scheduler or MessageBus is null when it was never created; there is nothing to stop.
                if (Scheduler != null) await Scheduler.Shutdown();
                if (MessageBus != null) await MessageBus.Stop();
                if (Options.DisableProcessShutdown == false)
                    Environment.Exit(0);
            });
        }

        private void StartMessageBus()
        {
            try
            {
                ConfigureMessageBus(EndpointConfiguration);
                // Blocking on Result wraps failures in an AggregateException, which the first
                // catch unpacks and logs one by one. Failures are logged, not rethrown. In that
                // case MessageBus stays null, OnStarted does not run and the scheduler is not
                // started.
                MessageBus = Endpoint.Start(EndpointConfiguration).Result;

                OnStarted();

                // The scheduler starts last, so no job fires before the bus is running and
                // OnStarted has finished.
                Scheduler.Start();
            }
            catch (AggregateException exception)
            {
                exception.Handle(ex =>
                {
                    Log.Error($"StartMessageBus - {ex.Message}", ex);
                    return true;
                });
            }
            catch (Exception exception)
            {
                Log.Error($"StartMessageBus - {exception.Message}", exception);
            }
        }

        #region Tasks

        protected void ScheduleTask<T>(int intervalInSeconds, int delayInSeconds = 0, bool isPaused = false) where T : IJob
        {
            // Quartz remembers a paused trigger group, so a trigger added to "PausedGroup" below
            // starts paused and only fires once it is resumed.
            Scheduler.PauseTriggers(GroupMatcher<TriggerKey>.GroupEquals("PausedGroup"));

            // Both the job and the trigger are named after the type. "Task.Interval" is stored in
            // milliseconds, e.g. 30 seconds becomes 30000, the same unit that ScheduleFastTask
            // stores.
            var job = JobBuilder.Create<T>().WithIdentity(typeof(T).Name).UsingJobData("Task.Interval", intervalInSeconds * 1000).Build();
            // Fire-now misfire handling makes a missed firing run as soon as the scheduler can.
            // Otherwise the task repeats every interval after the initial delay.
            var trigger = TriggerBuilder.Create()
                .WithIdentity(typeof(T).Name, isPaused ? "PausedGroup" : typeof(T).Name)
                .StartAt(DateTime.UtcNow.AddSeconds(delayInSeconds))
                .WithSimpleSchedule(x => x.WithIntervalInSeconds(intervalInSeconds).WithMisfireHandlingInstructionFireNow().RepeatForever())
                .Build();

            Scheduler.ScheduleJob(job, trigger);

            Log.Info($"ScheduleTask - Task: {job?.JobType} has been scheduled to run every {intervalInSeconds} seconds. The initial delay is {delayInSeconds} seconds.");
        }

        protected void ScheduleFastTask<T>(int intervalInMilliSeconds, int delayInSeconds = 0, bool isPaused = false) where T : IJob
        {
            Scheduler.PauseTriggers(GroupMatcher<TriggerKey>.GroupEquals("PausedGroup"));

            // The interval is used as given. For example, 250 becomes a 0.25 second repeat and is
            // stored as 250.
            var job = JobBuilder.Create<T>().WithIdentity(typeof(T).Name).UsingJobData("Task.Interval", intervalInMilliSeconds).Build();
            var trigger = TriggerBuilder.Create()
                .WithIdentity(typeof(T).Name, isPaused ? "PausedGroup" : typeof(T).Name)
                .StartAt(DateTime.UtcNow.AddSeconds(delayInSeconds))
                .WithSimpleSchedule(x => x.WithInterval(TimeSpan.FromMilliseconds(intervalInMilliSeconds)).WithMisfireHandlingInstructionFireNow().RepeatForever())
                .Build();

            Scheduler.ScheduleJob(job, trigger);

            Log.Info($"ScheduleTask - Task: {job?.JobType} has been scheduled to run every {intervalInMilliSeconds} MilliSeconds. The initial delay is {delayInSeconds} seconds.");
        }

        /// <summary>
        /// Scans every job group for keys named after T and pauses or resumes each match. The
        /// method returns to its caller at the first await, so the change may not be in effect when
        /// the call returns.
        /// </summary>
        public async void PauseTask<T>(bool pause) where T : IJob
        {
            var jobGroups = await Scheduler.GetJobGroupNames();
            foreach (var jobGroup in jobGroups)
            {
                var matcher = GroupMatcher<JobKey>.GroupContains(jobGroup);
                var jobKeys = await Scheduler.GetJobKeys(matcher);
                foreach (var jobKey in jobKeys)
                    if (jobKey.Name == typeof(T).Name)
                    {
                        if (pause)
                        {
                            Log.Info($"PauseTask - Task: {jobKey.Name} has been paused.");
                            await Scheduler.PauseJob(jobKey);
                        }
                        else
                        {
                            Log.Info($"PauseTask - Task: {jobKey.Name} has been resumed.");
                            await Scheduler.ResumeJob(jobKey);
                        }
                    }
            }
        }

        #endregion

        #region Abstractions

        /// <summary>
        /// Hooks for subclasses. OnConfigureRegistry runs before the container is built,
        /// OnConfigureScheduler after the job factory and retry listener are set, and OnStarting,
        /// OnStarted and OnStopping around bus start and shutdown.
        /// </summary>
        protected virtual void OnConfigureRegistry(ContainerBuilder builder) { }
        protected virtual void OnConfigureScheduler() { }
        protected virtual void OnStarting() { }
        protected virtual void OnStarted() { }
        protected virtual void OnStopping() { }

        #endregion

        #region Configure

        private void ConfigureCaching()
        {
            try
            {
                // The cache repository is keyed by endpoint name. If it fails, the error is logged
                // and Cache stays null.
                Cache = new CachingProvider(new RepositoryProvider(EndpointName));
            }
            catch (Exception exception)
            {
                Log.Error($"ConfigureCaching - The cache feature cannot be configured: {exception.Message}", exception);
            }
        }

        /// <summary>
        /// Joins the Base64 forms of the keys with single spaces in the order they are held, e.g.
        /// "A B C", and then drops the trailing space.
        /// </summary>
        public string GetEncodedEncryptionKeys()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < _encryptionKeys.Count(); i++)
                sb.Append(_encryptionKeys[i].AsBase64EncodedBytes() + " ");
            sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }

        private void ConfigureLogging()
        {
            Directory.CreateDirectory(Constants.LogsExportDirectory);

            // CreateDirectory returns the directory's info, which supplies the full path. The base
            // file name is the endpoint name plus "-.log".
            var fileName = Path.Combine(Directory.CreateDirectory(Constants.LogsDirectory).FullName, EndpointName + "-.log");

            var patternLayout = new PatternLayout
            {
                ConversionPattern = "%date{dd-MM-yyyy HH:mm:ss.fff} [%-2thread] %-5level %message (%logger)%newline"
            };

            // log4net layouts and appenders must be activated after their properties are set and
            // before they are used.
            patternLayout.ActivateOptions();

            // One filter instance is shared by the file and console appenders.
            var dependencyFilter = new DependencyFilter();

            // With a non-static file name and the extension kept, log4net puts the date and roll
            // number before ".log". Composite rolling starts a new file each day and at 10MB,
            // keeping up to 10 backups. MinimalLock holds the file only while writing.
            var rollingFileAppender = new RollingFileAppender
            {
                Threshold = log4net.Core.Level.All,
                File = fileName,
                Layout = patternLayout,
                AppendToFile = true,
                StaticLogFileName = false,
                PreserveLogFileNameExtension = true,
                RollingStyle = RollingFileAppender.RollingMode.Composite,
                DatePattern = "yyyy.MM.dd",
                MaxSizeRollBackups = 10,
                MaximumFileSize = "10MB",
                LockingModel = new FileAppender.MinimalLock()
            };

            rollingFileAppender.AddFilter(dependencyFilter);
            rollingFileAppender.ActivateOptions();

            var coloredConsoleAppender = new ManagedColoredConsoleAppender
            {
                Threshold = log4net.Core.Level.Info,
                Layout = patternLayout
            };

            // Each level gets a console colour. Fatal is red on white, so it stands out from
            // Error.
            coloredConsoleAppender.AddMapping(new ManagedColoredConsoleAppender.LevelColors { Level = log4net.Core.Level.Fatal, ForeColor = ConsoleColor.Red, BackColor = ConsoleColor.White });
            coloredConsoleAppender.AddMapping(new ManagedColoredConsoleAppender.LevelColors { Level = log4net.Core.Level.Error, ForeColor = ConsoleColor.Red });
            coloredConsoleAppender.AddMapping(new ManagedColoredConsoleAppender.LevelColors { Level = log4net.Core.Level.Debug, ForeColor = ConsoleColor.Cyan });
            coloredConsoleAppender.AddMapping(new ManagedColoredConsoleAppender.LevelColors { Level = log4net.Core.Level.Info, ForeColor = ConsoleColor.White });
            coloredConsoleAppender.AddMapping(new ManagedColoredConsoleAppender.LevelColors { Level = log4net.Core.Level.Warn, ForeColor = ConsoleColor.Yellow });

            coloredConsoleAppender.AddFilter(dependencyFilter);
            coloredConsoleAppender.ActivateOptions();

            // Both appenders are attached to the root logger, so every logger writes to both.
            BasicConfigurator.Configure(rollingFileAppender, coloredConsoleAppender);

            // Routes NServiceBus's own logging through the log4net setup above.
            LogManager.Use<Log4NetFactory>();
        }

        private void OverrideLoggingThresholds()
        {
            var appenders = log4net.LogManager.GetRepository().GetAppenders();
            if (appenders == null) return;
            foreach (var appender in appenders)
            {
                // The exact type is compared, so subclasses of these appenders keep their
                // thresholds. The fallbacks match the thresholds set in ConfigureLogging.
                var item = (AppenderSkeleton)appender;

                if (item.GetType() == typeof(RollingFileAppender))
                    item.Threshold = Settings.Get<log4net.Core.Level>("Environment.FileLoggingThreshold", log4net.Core.Level.All);
                else if (item.GetType() == typeof(ManagedColoredConsoleAppender))
                    item.Threshold = Settings.Get<log4net.Core.Level>("Environment.ConsoleLoggingThreshold", log4net.Core.Level.Info);
            }
        }

        private void CreateRegistry()
        {
            // Register this environment as IDefineEnvironment so it can be resolved from the container.
            var builder = new ContainerBuilder();
            // Registers this environment as IDefineEnvironment so it can be resolved from the
            // container.
            builder.RegisterInstance(this).As<IDefineEnvironment>();
            // The job factory lets scheduled jobs be built from the container.
            builder.RegisterType<Tasks.TaskFactory>().As<IJobFactory>().InstancePerLifetimeScope();
            OnConfigureRegistry(builder);
            Registry = builder.Build();
        }

        private void CreateScheduler()
        {
            var schedulerFactory = new StdSchedulerFactory();
            Scheduler = schedulerFactory.GetScheduler().Result;
            // Jobs are created through the container's factory, so they can receive registered
            // dependencies.
            Scheduler.JobFactory = Registry.Resolve<IJobFactory>();
            // After each run a job is rescheduled by the retry strategy: soon again when it failed
            // recoverably, else at its own interval.
            Scheduler.ListenerManager.AddJobListener(new RetryListener(new RetryStrategy(new RetrySettings())));
            OnConfigureScheduler();
        }

        private void ConfigureSettings()
        {
            Settings = new SettingsProvider();
            Settings.Initialise(ServiceAssemblyFileName);
        }

        #endregion

        #region ConfigureMessageBus

        private void ConfigureMessageBus(EndpointConfiguration endpointConfiguration)
        {
            // Every DLL and EXE in the base directory is excluded except NServiceBus.Core,
            // Infrastructure.Services and the service assembly. Handlers and message types are
            // therefore found only in those.
            var scanner = endpointConfiguration.AssemblyScanner();
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            foreach (
                var assembly in
                    new[] { "*.dll", "*.exe" }.AsParallel()
                        .SelectMany(
                            searchPattern => Directory.EnumerateFiles(baseDirectory, searchPattern)))
            {
                var name = Path.GetFileNameWithoutExtension(assembly);
                if (name != "NServiceBus.Core" && name != "Infrastructure.Services" && name != ServiceAssemblyFileName)
                    scanner.ExcludeAssemblies(name);
            }

            using (var sha256 = SHA256.Create())
            {
                var guidBytes = new byte[16];
                // The first 16 bytes of the SHA-256 hash of the UTF-8 endpoint name become a GUID.
                // The same name gives the same instance identifier on every restart, while
                // per-user names give different ones.
                Array.ConstrainedCopy(sha256.ComputeHash(Encoding.UTF8.GetBytes(EndpointName)), 0, guidBytes, 0, 16);
                endpointConfiguration.UniquelyIdentifyRunningInstance().UsingCustomIdentifier(new Guid(guidBytes));
            }

            endpointConfiguration.SetDiagnosticsPath(Constants.LogsDirectory);

            // http://docs.particular.net/nservicebus/recoverability/

            var recoverability = endpointConfiguration.Recoverability();
            // With no immediate or delayed retries, a failing message goes straight to the error
            // queue set below.
            recoverability.Immediate(immediate => immediate.NumberOfRetries(0));
            recoverability.Delayed(delayed => delayed.NumberOfRetries(0));

            // The bus resolves handlers from the same container the scheduler uses.
            endpointConfiguration.UseContainer<AutofacBuilder>(customizations => customizations.ExistingLifetimeScope(Registry));

            var transport = endpointConfiguration.UseTransport<MsmqTransport>();
            transport.DisableDeadLetterQueueing();
            // Control messages get an empty queue label. All others are labelled with their
            // message ID.
            transport.ApplyLabelToMessages(headers => headers.ContainsKey(Headers.ControlMessageHeader) ? string.Empty : headers[Headers.MessageId]);

            endpointConfiguration.EnableFeature<MultiUserFeature>();

            // The first key's identifier is passed with all three keys, so messages encrypted with
            // any of them can be decrypted.
            var encryptionProvider = new EncryptionProvider(_encryptionKeys.First().Identifier, _encryptionKeys.AsReadOnly());
            endpointConfiguration.EnableEncryption(encryptionProvider);

            endpointConfiguration.UsePersistence<InMemoryPersistence>();

            endpointConfiguration.SendFailedMessagesTo("Evrania.Error");
            endpointConfiguration.EnableOutbox();

            var conventions = endpointConfiguration.Conventions();
            // A type is a command when its namespace ends in Actions, Requests or Events, or when
            // its namespace is set and its name contains JObject. For example, a type in a
            // namespace ending "Orders.Events" counts as a command.
            conventions.DefiningCommandsAs(t => t.Namespace != null && (t.Namespace.EndsWith("Actions") || t.Namespace.EndsWith("Requests") || t.Namespace.EndsWith("Events") || t.Name.Contains("JObject")));
            // Plain messages are types whose namespace ends in "Responses" and whose name ends in
            // "Response".
            conventions.DefiningMessagesAs(t => t.Namespace != null && t.Namespace.EndsWith("Responses") && t.Name.EndsWith("Response"));

            endpointConfiguration.License(Properties.Resources.NServiceBusLicense);
        }

        #endregion
    }
}

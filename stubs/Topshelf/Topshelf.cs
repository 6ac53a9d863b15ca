// Stand-in for Topshelf (not served): a console host. It builds the configured service, starts it,
// waits for Ctrl+C or SIGTERM, then stops it. There is no Windows service manager here, so the
// service-install settings are only recorded and no session-change events arrive.
using System;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;
using Topshelf.Builders;
using Topshelf.HostConfigurators;
using Topshelf.Logging;
using Topshelf.Runtime;
using Topshelf.ServiceConfigurators;

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        AbnormalExit = 1,
        ServiceControlRequestFailed = 6
    }

    public enum SessionChangeReasonCode
    {
        ConsoleConnect = 1,
        ConsoleDisconnect = 2,
        RemoteConnect = 3,
        RemoteDisconnect = 4,
        SessionLogon = 5,
        SessionLogoff = 6,
        SessionLock = 7,
        SessionUnlock = 8,
        SessionRemoteControl = 9
    }

    public interface SessionChangedArguments
    {
        SessionChangeReasonCode ReasonCode { get; }

        int SessionId { get; }
    }

    public interface HostControl
    {
    }

    public interface Host
    {
        TopshelfExitCode Run();
    }

    public static class HostFactory
    {
        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            var configurator = new ConsoleHostConfigurator();
            configure(configurator);
            var settings = new ConsoleHostSettings { ServiceName = configurator.ServiceName };
            // The factory given to UseHostBuilder receives a null environment in this stub,
            // whereas Topshelf passes the host environment it detected.
            var builder = configurator.HostBuilderFactory?.Invoke(null, settings) ?? new ConsoleHostBuilder(settings);
            // This stub always hosts the service in the console, while Topshelf first reads the
            // process command line, which can install, uninstall or start a Windows service
            // instead.
            return builder.Build(configurator.ServiceBuilder).Run();
        }

        /// <summary>Blocks the calling thread until Ctrl+C or SIGTERM arrives.</summary>
        public static void WaitForStop()
        {
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            new Thread(() =>
            {
                UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGTERM) });
                stop.Set();
            }) { IsBackground = true }.Start();
            stop.Wait();
        }
    }

    public static class ServiceExtensions
    {
        public static HostConfigurator Service<T>(this HostConfigurator configurator, Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            ((ConsoleHostConfigurator)configurator).ServiceBuilder = service;
            return configurator;
        }
    }

    public static class RunAsExtensions
    {
        /// <summary>
        /// This stub keeps nothing here, while Topshelf records the account that the installed
        /// service runs under.
        /// </summary>
        public static HostConfigurator RunAsLocalSystem(this HostConfigurator configurator) => configurator;
    }

    public static class StartModeExtensions
    {
        /// <summary>
        /// This stub keeps nothing here, while Topshelf records the start mode for installation.
        /// </summary>
        public static HostConfigurator StartAutomatically(this HostConfigurator configurator) => configurator;
    }

    public static class DependencyExtensions
    {
        /// <summary>
        /// This stub keeps nothing here, while Topshelf adds the message queuing service as a
        /// dependency when installing.
        /// </summary>
        public static HostConfigurator DependsOnMsmq(this HostConfigurator configurator) => configurator;
    }

    class ConsoleHostSettings : HostSettings
    {
        public string ServiceName { get; set; }
    }

    class ConsoleHostBuilder : HostBuilder
    {
        public ConsoleHostBuilder(HostSettings settings)
        {
            Settings = settings;
        }

        /// <summary>
        /// Always null in this stub, unlike the builders Topshelf supplies.
        /// </summary>
        public HostEnvironment Environment => null;

        public HostSettings Settings { get; }

        public Host Build(ServiceBuilder serviceBuilder) => new ConsoleHost(serviceBuilder.Build(Settings));

        public void Match<T>(Action<T> callback) where T : class, HostBuilder
        {
            if (this is T builder) callback(builder);
        }
    }

    class ConsoleHost : Host, HostControl
    {
        private readonly ServiceHandle service;

        public ConsoleHost(ServiceHandle service)
        {
            this.service = service;
        }

        public TopshelfExitCode Run()
        {
            if (!service.Start(this)) return TopshelfExitCode.AbnormalExit;
            HostFactory.WaitForStop();
            return service.Stop(this) ? TopshelfExitCode.Ok : TopshelfExitCode.ServiceControlRequestFailed;
        }
    }
}

namespace Topshelf.HostConfigurators
{
    public delegate HostBuilder HostBuilderFactory(HostEnvironment environment, HostSettings settings);

    public interface HostConfigurator
    {
        void UseHostBuilder(HostBuilderFactory hostBuilderFactory);
        void ApplyCommandLine(string commandLine);
        void EnableSessionChanged();
        void SetDescription(string description);
        void SetDisplayName(string name);
        void SetServiceName(string name);
    }

    class ConsoleHostConfigurator : HostConfigurator
    {
        public HostBuilderFactory HostBuilderFactory { get; private set; }
        public ServiceBuilder ServiceBuilder { get; set; }
        public string ServiceName { get; private set; }

        public void UseHostBuilder(HostBuilderFactory hostBuilderFactory) => HostBuilderFactory = hostBuilderFactory;

        // The console host takes no options from the command line.
        public void ApplyCommandLine(string commandLine)
        {
        }

        // No session-change events exist without the Windows service manager.
        public void EnableSessionChanged()
        {
        }

        /// <summary>
        /// The description is dropped in this stub, while Topshelf keeps it for the installed
        /// service.
        /// </summary>
        public void SetDescription(string description)
        {
        }

        /// <summary>
        /// The display name is dropped in this stub, while Topshelf keeps it for the installed
        /// service.
        /// </summary>
        public void SetDisplayName(string name)
        {
        }

        public void SetServiceName(string name) => ServiceName = name;
    }
}

namespace Topshelf.ServiceConfigurators
{
    public class ServiceConfigurator<T> : ServiceBuilder where T : class
    {
        private Func<string, T> factory;
        private Action<T> started;
        private Action<T> stopped;
        private Action<T, HostControl, SessionChangedArguments> sessionChanged;

        public void ConstructUsing(Func<string, T> serviceFactory) => factory = serviceFactory;

        public void WhenStarted(Action<T> start) => started = start;

        public void WhenStopped(Action<T> stop) => stopped = stop;

        public void WhenSessionChanged(Action<T, HostControl, SessionChangedArguments> sessionChange) => sessionChanged = sessionChange;

        public ServiceHandle Build(HostSettings settings) => new Handle(this, factory((settings as ConsoleHostSettings)?.ServiceName));

        private class Handle : ServiceHandle
        {
            private readonly ServiceConfigurator<T> configurator;
            private readonly T service;

            public Handle(ServiceConfigurator<T> configurator, T service)
            {
                this.configurator = configurator;
                this.service = service;
            }

            public bool Start(HostControl hostControl)
            {
                configurator.started?.Invoke(service);
                return true;
            }

            public bool Stop(HostControl hostControl)
            {
                configurator.stopped?.Invoke(service);
                return true;
            }

            public void SessionChanged(HostControl hostControl, SessionChangedArguments arguments) => configurator.sessionChanged?.Invoke(service, hostControl, arguments);

            public void Dispose()
            {
            }
        }
    }
}

namespace Topshelf.Builders
{
    public interface HostBuilder
    {
        HostEnvironment Environment { get; }
        HostSettings Settings { get; }
        Host Build(ServiceBuilder serviceBuilder);
        void Match<T>(Action<T> callback) where T : class, HostBuilder;
    }

    public interface ServiceBuilder
    {
        ServiceHandle Build(HostSettings settings);
    }
}

namespace Topshelf.Runtime
{
    public interface HostEnvironment
    {
    }

    public interface HostSettings
    {
    }

    public interface ServiceHandle : IDisposable
    {
        bool Start(HostControl hostControl);
        bool Stop(HostControl hostControl);
        void SessionChanged(HostControl hostControl, SessionChangedArguments arguments);
    }
}

namespace Topshelf.Logging
{
    public class LogWriter
    {
        private readonly string name;

        public LogWriter(string name)
        {
            this.name = name;
        }

        public void Debug(object message) => System.Diagnostics.Debug.WriteLine($"{name}: {message}");
    }

    public static class HostLogger
    {
        public static LogWriter Get<T>() where T : class => new LogWriter(typeof(T).Name);
    }
}

/*
 * Gives Topshelf a host builder that produces a ContainerHost. Build has the service builder
 * create a service handle from the stored settings, then wraps that handle with the settings and
 * environment. Match runs the callback only when this builder casts to the requested type.
 */
using System;
using Topshelf;
using Topshelf.Builders;
using Topshelf.Logging;
using Topshelf.Runtime;

namespace Infrastructure.Services.Hosting
{
    public class ContainerBuilder : HostBuilder
    {
        public ContainerBuilder(HostEnvironment environment, HostSettings settings)
        {
            // Settings must be non-null, but the environment is stored unchecked and may be null.
            Settings = settings ?? throw new ArgumentNullException("settings");
            Environment = environment;
        }

        public HostEnvironment Environment { get; private set; }
        public HostSettings Settings { get; private set; }

        public virtual Host Build(ServiceBuilder serviceBuilder)
        {
            ServiceHandle serviceHandle = serviceBuilder.Build(Settings);

            Log.Debug("Build - Running as a container host.");

            return new ContainerHost(Settings, Environment, serviceHandle);
        }

        public void Match<T>(Action<T> callback) where T : class, HostBuilder
        {
            if (callback == null)
                throw new ArgumentNullException("callback");

            T t = this as T;
            if (t != null)
                callback(t);
        }

        static readonly LogWriter Log = HostLogger.Get<ContainerBuilder>();
    }
}

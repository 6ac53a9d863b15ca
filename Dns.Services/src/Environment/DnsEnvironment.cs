using System.Reflection;
using Autofac;
using Dns.Services.CommandBus;
using Dns.Services.Handlers;
using Dns.Services.Interfaces;
using Dns.Services.Providers;
using Dns.Services.Tasks;
using Infrastructure.Services.Environments;
using Infrastructure.Services.Interfaces;

namespace Dns.Services.Environment
{
    /// <summary>
    /// The Evrania.Dns container: drives the native DNS proxy from the Api's updates, polls it
    /// for its state, actions, properties and logs, and watches this machine's connectivity.
    /// </summary>
    public class DnsEnvironment : EnvironmentBase
    {
        public DnsEnvironment(string name, string k1, string k2, string k3) : base(name, k1, k2, k3)
        {
        }

        public override string ServiceAssemblyFileName => Assembly.GetExecutingAssembly().GetName().Name;

        protected override void OnConfigureRegistry(ContainerBuilder builder)
        {
            base.OnConfigureRegistry(builder);

            builder.RegisterType<RelayProvider>().As<IProvideRelay>().SingleInstance();
            builder.RegisterType<ConnectivityProvider>().As<IProvideConnectivity>().SingleInstance();
            builder.RegisterType<PollTask>().AsSelf();
            builder.RegisterType<OfflineTask>().AsSelf();
            builder.RegisterType<DnsCommandHandler>().As<IHandleCommand>().SingleInstance();
            builder.RegisterType<DnsCommandBus>().As<IDefineCommandBus>().SingleInstance();
        }

        /// <summary>
        /// The proxy is polled every second; the offline check runs until the connectivity
        /// provider finds the machine online and pauses it.
        /// </summary>
        protected override void OnConfigureScheduler()
        {
            base.OnConfigureScheduler();

            ScheduleFastTask<PollTask>(1000);
            ScheduleTask<OfflineTask>(30);
        }

        /// <summary>The proxy is started before the bus delivers the first update.</summary>
        protected override void OnStarting()
        {
            base.OnStarting();

            Registry.Resolve<IProvideRelay>().Initialise();
            Registry.Resolve<IProvideConnectivity>().Initialise();
        }

        /// <summary>The cached state goes to the proxy, then the network is checked.</summary>
        protected override void OnStarted()
        {
            base.OnStarted();

            Registry.Resolve<IProvideRelay>().Start();
            Registry.Resolve<IProvideConnectivity>().StartAsync().Wait();
            Registry.Resolve<IDefineCommandBus>().Start();
        }

        protected override void OnStopping()
        {
            base.OnStopping();

            Registry.Resolve<IProvideConnectivity>().Stop();
            Registry.Resolve<IDefineCommandBus>().Stop();
        }
    }
}

/*
 * Registers and starts the Deployment container's installation provider and its two scheduled
 * tasks. The provider is a single shared instance: it is initialised in OnStarting and then
 * started in OnStarted. Start blocks on StartAsync, so the container finishes starting only after
 * that work completes.
 */
using System.Reflection;
using Autofac;
using Deployment.Services.Interfaces;
using Deployment.Services.Providers;
using Deployment.Services.Tasks;
using Infrastructure.Services.Environments;

namespace Deployment.Services.Environment
{
    /// <summary>
    /// The Evrania.Deployment container: installs the updates the Api announces, reports the
    /// installed product, keeps DNS over HTTPS off in the browsers and writes enrolment cookies.
    /// </summary>
    public class DeploymentEnvironment : EnvironmentBase
    {
        public DeploymentEnvironment(string name, string k1, string k2, string k3) : base(name, k1, k2, k3)
        {
        }

        public override string ServiceAssemblyFileName => Assembly.GetExecutingAssembly().GetName().Name;

        protected override void OnConfigureRegistry(ContainerBuilder builder)
        {
            base.OnConfigureRegistry(builder);

            builder.RegisterType<InstallationProvider>().As<IProvideInstallation>().SingleInstance();
            // Registered with no lifetime given, so Autofac builds a new task instance each time
            // one is resolved.
            builder.RegisterType<SetProductTask>().AsSelf();
            builder.RegisterType<DisableDoHTask>().AsSelf();
        }

        protected override void OnConfigureScheduler()
        {
            base.OnConfigureScheduler();

            // Both tasks are scheduled with the same interval value, 3600.
            ScheduleTask<SetProductTask>(3600);
            ScheduleTask<DisableDoHTask>(3600);
        }

        protected override void OnStarting()
        {
            base.OnStarting();

            Registry.Resolve<IProvideInstallation>().Initialise();
        }

        protected override void OnStarted()
        {
            base.OnStarted();

            // Wait blocks the start, and any failure surfaces wrapped in an AggregateException.
            Registry.Resolve<IProvideInstallation>().StartAsync().Wait();
        }
    }
}

/*
 * Extends the base environment with the remediation parts. It registers one shared remediation
 * provider, the two tasks, a command handler and a command bus in Autofac, and schedules both
 * tasks. It initialises the provider in the starting hook, starts the command bus in the started
 * hook and stops it in the stopping hook. Each hook calls the base first, so the shared steps run
 * before these.
 */
using System.Reflection;
using Autofac;
using Infrastructure.Services.Environments;
using Infrastructure.Services.Interfaces;
using Remediation.Services.CommandBus;
using Remediation.Services.Handlers;
using Remediation.Services.Interfaces;
using Remediation.Services.Providers;
using Remediation.Services.Tasks;

namespace Remediation.Services.Environment
{
    /// <summary>
    /// The Evrania.Remediation container: fetches the hashes of known bad files, removes matching
    /// files from the users' folders and reports the results.
    /// </summary>
    public class RemediationEnvironment : EnvironmentBase
    {
        /// <summary>
        /// k1, k2 and k3 are passed unchanged to the base constructor.
        /// </summary>
        public RemediationEnvironment(string name, string k1, string k2, string k3) : base(name, k1, k2, k3)
        {
        }

        /// <summary>
        /// The executing assembly's simple name, with no extension.
        /// </summary>
        public override string ServiceAssemblyFileName => Assembly.GetExecutingAssembly().GetName().Name;

        protected override void OnConfigureRegistry(ContainerBuilder builder)
        {
            base.OnConfigureRegistry(builder);

            builder.RegisterType<RemediationProvider>().As<IProvideRemediation>().SingleInstance();
            // The tasks are registered without SingleInstance, so Autofac builds a new instance on
            // each resolve.
            builder.RegisterType<UpdateRemediationHashesTask>().AsSelf();
            builder.RegisterType<RemediationScanTask>().AsSelf();
            builder.RegisterType<RemediationCommandHandler>().As<IHandleCommand>().SingleInstance();
            builder.RegisterType<RemediationCommandBus>().As<IDefineCommandBus>().SingleInstance();
        }

        /// <summary>Both tasks wait, paused, until the settings turn remediation on.</summary>
        protected override void OnConfigureScheduler()
        {
            base.OnConfigureScheduler();

            ScheduleTask<UpdateRemediationHashesTask>(300, 0, true);
            ScheduleTask<RemediationScanTask>(300, 30, true);
        }

        protected override void OnStarting()
        {
            base.OnStarting();

            // The provider is initialised in the starting hook, while the command bus is started
            // only in the started hook.
            Registry.Resolve<IProvideRemediation>().Initialise();
        }

        protected override void OnStarted()
        {
            base.OnStarted();

            Registry.Resolve<IDefineCommandBus>().Start();
        }

        protected override void OnStopping()
        {
            base.OnStopping();

            Registry.Resolve<IDefineCommandBus>().Stop();
        }
    }
}

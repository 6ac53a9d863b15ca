using System.Reflection;
using Api.Services.Frameworks.Certification;
using Api.Services.Interfaces;
using Api.Services.Providers;
using Api.Services.Tasks;
using Autofac;
using Infrastructure.Services.Environments;

namespace Api.Services.Environment
{
    /// <summary>
    /// The Evrania.Api container: keeps the agent in step with the cloud API through the
    /// communication provider and its scheduled tasks, and serves the other endpoints' requests.
    /// </summary>
    public class ApiEnvironment : EnvironmentBase
    {
        public ApiEnvironment(string name, string k1, string k2, string k3) : base(name, k1, k2, k3)
        {
        }

        public override string ServiceAssemblyFileName => Assembly.GetExecutingAssembly().GetName().Name;

        protected override void OnConfigureRegistry(ContainerBuilder builder)
        {
            base.OnConfigureRegistry(builder);

            builder.RegisterType<CertificationProvider>().As<IProvideCertification>().SingleInstance();
            builder.RegisterType<CommunicationProvider>().As<IProvideCommunication>().SingleInstance();

            builder.RegisterType<ContextValidationTask>().AsSelf();
            builder.RegisterType<DnsAddressesTask>().AsSelf();
            builder.RegisterType<EndpointCertificateTask>().AsSelf();
            builder.RegisterType<EndpointPoliciesTask>().AsSelf();
            builder.RegisterType<EndpointSettingsTask>().AsSelf();
            builder.RegisterType<EndpointUpdateTask>().AsSelf();
            builder.RegisterType<EnrollmentCookieRetrievalTask>().AsSelf();
            builder.RegisterType<IdentityValidationTask>().AsSelf();
            builder.RegisterType<SessionValidationTask>().AsSelf();
        }

        /// <summary>
        /// The update and enrolment cookie tasks start paused: the endpoint settings resume them
        /// when auto update or device enrolment is on.
        /// </summary>
        protected override void OnConfigureScheduler()
        {
            base.OnConfigureScheduler();

            ScheduleTask<ContextValidationTask>(60);
            ScheduleTask<EndpointSettingsTask>(300);
            ScheduleTask<EndpointPoliciesTask>(300);
            ScheduleTask<DnsAddressesTask>(300);
            ScheduleTask<EndpointCertificateTask>(300);
            ScheduleTask<SessionValidationTask>(60);
            ScheduleTask<IdentityValidationTask>(300);
            ScheduleTask<EndpointUpdateTask>(3600, 0, true);
            ScheduleTask<EnrollmentCookieRetrievalTask>(3600, 0, true);
        }

        /// <summary>The provider is ready before the bus delivers the first request.</summary>
        protected override void OnStarting()
        {
            base.OnStarting();

            Registry.Resolve<IProvideCommunication>().Initialise();
        }

        /// <summary>
        /// Publishes the cached data and discovers the customer before the scheduler starts the
        /// tasks.
        /// </summary>
        protected override void OnStarted()
        {
            base.OnStarted();

            Registry.Resolve<IProvideCommunication>().StartAsync().Wait();
        }
    }
}

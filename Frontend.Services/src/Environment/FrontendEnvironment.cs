using System.Reflection;
using System.Windows;
using Autofac;
using Frontend.Services.Interfaces;
using Frontend.Services.Providers;
using Frontend.Services.Tasks;
using Infrastructure.Services.Environments;

namespace Frontend.Services.Environment
{
    /// <summary>
    /// The Evrania.Frontend container, one per logged-on user (endpoint
    /// "Evrania.Frontend-&lt;user&gt;"): the tray icon and its screens, fed by the other
    /// endpoints' messages.
    /// </summary>
    public class FrontendEnvironment : EnvironmentBase
    {
        public FrontendEnvironment(string name, string k1, string k2, string k3) : base(name, k1, k2, k3, multiUser: true)
        {
        }

        public override string ServiceAssemblyFileName => Assembly.GetExecutingAssembly().GetName().Name;

        protected override void OnConfigureRegistry(ContainerBuilder builder)
        {
            base.OnConfigureRegistry(builder);

            // The WPF application starts when the presentation is first resolved.
            builder.Register(c => FrontendApplication.Start()).As<IProvideApplication>().SingleInstance();
            builder.RegisterType<PresentationProvider>().As<IProvidePresentation>().SingleInstance();
            builder.RegisterType<UpdateTimeOutTask>().AsSelf();
            builder.RegisterType<EnforceAuthTask>().AsSelf();
        }

        protected override void OnConfigureScheduler()
        {
            base.OnConfigureScheduler();

            ScheduleTask<UpdateTimeOutTask>(30, 30);
            ScheduleTask<EnforceAuthTask>(3600, 60);
        }

        protected override void OnStarting()
        {
            base.OnStarting();

            var presentation = Registry.Resolve<IProvidePresentation>();
            var application = (Application)Registry.Resolve<IProvideApplication>();

            // The views bind to the presentation through the application's resource "Presentation",
            // and are built on the application's (STA) thread as the presentation initialises.
            application.Dispatcher.Invoke(() =>
            {
                application.Resources["Presentation"] = presentation;
                presentation.Initialise();
            });
        }

        protected override void OnStarted()
        {
            base.OnStarted();

            Registry.Resolve<IProvidePresentation>().OnStarted();
        }

        protected override void OnStopping()
        {
            base.OnStopping();

            Registry.Resolve<IProvidePresentation>().Stop();
        }
    }
}

using System;
using System.Reflection;
using Autofac;
using Container.Elevated.Runtime.Interfaces;
using Container.Elevated.Runtime.Provider;
using Infrastructure.Factories;
using Infrastructure.Services.EnvironmentFacts;
using Infrastructure.Services.Environments;

namespace Container.Elevated.Runtime.Environment
{

    public class ElevatedEnvironment : EnvironmentBase
    {
        public ElevatedEnvironment(string name, string k1, string k2, string k3, bool multiUser, bool temporary) : base(name, k1, k2, k3, multiUser, temporary)
        {
        }

        /// <summary>
        /// The assembly name is used rather than a file name, so it has no ".exe" or ".dll"
        /// extension.
        /// </summary>
        public override string ServiceAssemblyFileName { get { return Assembly.GetExecutingAssembly().GetName().Name; } }

        protected override void OnConfigureRegistry(ContainerBuilder builder)
        {
            base.OnConfigureRegistry(builder);

            // A single instance means OnStarted resolves the same provider every time it asks.
            builder.RegisterType<ElevatedProvider>().As<IProvideElevation>().SingleInstance();
        }
        protected override void OnConfigureScheduler()
        {
            base.OnConfigureScheduler();
        }

        protected override void OnStarting()
        {
            base.OnStarting();
        }

        /// <summary>
        /// Because this is async void, Initialise does not wait for this send, and an exception
        /// after the first await cannot reach the caller.
        /// </summary>
        protected override async void OnStarted()
        {
            base.OnStarted();
            // A failure to send is only logged here and never reaches Program's exit code.
            try
            {
                await Registry.Resolve<IProvideElevation>().StartAsync();
            }
            catch (Exception e)
            {
                this.Log.Error($"OnStarted - {e.Message}", e);
            }
        }
    }
}

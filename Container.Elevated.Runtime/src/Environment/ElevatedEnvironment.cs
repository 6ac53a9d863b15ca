using System;
using System.Reflection;
using Autofac;
using Container.Elevated.Runtime.Interfaces;
using Container.Elevated.Runtime.Provider;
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
        /// StartUpdate is sent once, by Program after Initialise, where the send is awaited: a send
        /// from here (async void) could be cut off when the process ends.
        /// </summary>
        protected override void OnStarted()
        {
            base.OnStarted();
        }
    }
}

using System.Reflection;
using Autofac;
using Diagnostics.Services.Entities;
using Infrastructure.Services.Environments;

namespace Diagnostics.Services.Environment
{
    /// <summary>
    /// The Evrania.Diagnostics container: keeps the traces and profiles the other containers send
    /// and serves the Frontend's diagnostics, log export and log upload.
    /// </summary>
    public class DiagnosticsEnvironment : EnvironmentBase
    {
        public DiagnosticsEnvironment(string name, string k1, string k2, string k3) : base(name, k1, k2, k3)
        {
        }

        public override string ServiceAssemblyFileName => Assembly.GetExecutingAssembly().GetName().Name;

        protected override void OnConfigureRegistry(ContainerBuilder builder)
        {
            base.OnConfigureRegistry(builder);

            builder.RegisterType<DiagnosticsData>().AsSelf().SingleInstance();
        }
    }
}

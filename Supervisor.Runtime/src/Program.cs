/*
 * Configures and runs a Windows service through Topshelf, delegating its lifecycle to one Host:
 * start calls Initialise, stop calls Stop, and session-change notifications call SessionChanged.
 */
using Supervisor.Services;
using Supervisor.Services.Environment;

using Topshelf;

// ReSharper disable once CheckNamespace
namespace Supervisor.Runtime.Hosting
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            HostFactory.Run(host =>
            {
                host.Service<Host>(service =>
                {
                    service.ConstructUsing
                    (
                        name => new Host()
                    );

                    service.WhenStarted(runtime => runtime.Initialise());
                    service.WhenStopped(runtime => runtime.Stop());
                    service.WhenSessionChanged((runtime, control, arguments) => runtime.SessionChanged(arguments));
                });

                host.RunAsLocalSystem();
                host.StartAutomatically();

                // Without this, Topshelf does not deliver session-change events, so the
                // WhenSessionChanged handler would never run.
                host.EnableSessionChanged();
                // Registers the service as depending on MSMQ, so Windows starts it only after MSMQ
                // is running.
                host.DependsOnMsmq();

                host.SetDescription("Maintains and improves Evrania Security Agent over time.");
                host.SetDisplayName("Evrania Security Agent");
                host.SetServiceName("Evrania Security Agent");
            });
        }
    }
}

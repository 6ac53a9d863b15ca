/*
 * Runs Host as a Topshelf service, which builds one Host, passes the process arguments to
 * Initialise on start, calls Stop on stop, and builds the service host through ContainerBuilder.
 */
using Infrastructure.Services.Hosting;
using Topshelf;

namespace Container.Runtime.Hosting
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            HostFactory.Run(
                host =>
                {
                    host.Service<Host>(
                        service =>
                        {
                            service.ConstructUsing(
                                name => new Host());

                            service.WhenStarted(runtime => runtime.Initialise(args));

                            service.WhenStopped(runtime => runtime.Stop());
                        });

                    host.UseHostBuilder((environment, settings) => new ContainerBuilder(environment, settings));

                    // Topshelf parses an empty command line, so the positional arguments reach
                    // only Initialise.
                    host.ApplyCommandLine(string.Empty);
                });
        }
    }
}

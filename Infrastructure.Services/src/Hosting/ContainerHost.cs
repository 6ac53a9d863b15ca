using System;
using System.Threading;
using Topshelf;
using Topshelf.Runtime;

namespace Infrastructure.Services.Hosting
{
    /// <summary>
    /// Runs a container's service handle in the console: starts it, waits until Ctrl+C or the
    /// process ends, then stops it.
    /// </summary>
    public class ContainerHost : Host, HostControl
    {
        private readonly ServiceHandle _serviceHandle;
        private readonly ManualResetEventSlim _stopped = new ManualResetEventSlim();

        public ContainerHost(HostSettings settings, HostEnvironment environment, ServiceHandle serviceHandle)
        {
            _serviceHandle = serviceHandle;
        }

        public TopshelfExitCode Run()
        {
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                _stopped.Set();
            };

            if (!_serviceHandle.Start(this))
                return TopshelfExitCode.AbnormalExit;

            _stopped.Wait();
            return _serviceHandle.Stop(this) ? TopshelfExitCode.Ok : TopshelfExitCode.ServiceControlRequestFailed;
        }
    }
}

/*
 * Gathers, in settable members, the container, bus endpoint, settings, cache and diagnostics of a
 * service. It also declares the lifecycle calls. PauseTask names a Quartz job by its type and
 * takes a pause flag.
 */
using Autofac;
using NServiceBus;
using NServiceBus.Logging;
using Quartz;

namespace Infrastructure.Services.Interfaces
{
    /// <summary>
    /// What a service environment offers its providers, tasks and handlers.
    /// </summary>
    public interface IDefineEnvironment
    {
        ILog Log { get; }
        IProvideSettings Settings { get; set; }
        IProvideDiagnostics Diagnostics { get; set; }
        IContainer Registry { get; set; }
        IProvideCaching Cache { get; set; }
        IEndpointInstance MessageBus { get; set; }
        string EndpointName { get; set; }

        void Initialise();
        void Stop();
        void PauseTask<T>(bool pause) where T : IJob;
        string GetEncodedEncryptionKeys();
    }
}

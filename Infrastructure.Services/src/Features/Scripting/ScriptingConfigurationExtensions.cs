/*
 * Adds an endpoint configuration extension that registers one new ScriptingMessageMutator, so that
 * each incoming transport message passes through it.
 */
using NServiceBus;
using NServiceBus.MessageMutator;

namespace Infrastructure.Services.Features.Scripting
{
    public static class ScriptingConfigurationExtensions
    {
        public static void EnableScripting(this EndpointConfiguration configuration)
        {
            configuration.RegisterMessageMutator(new ScriptingMessageMutator());
        }
    }
}

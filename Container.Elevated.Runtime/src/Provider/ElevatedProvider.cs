/*
 * Sends a StartUpdate command through the injected environment's message bus; StartAsync only
 * awaits PublishUpdateAsync, so both calls send the same command.
 */
using System.Security.Principal;
using System.Threading.Tasks;
using Container.Elevated.Runtime.Interfaces;
using Deployment.Messages.Actions;
using Infrastructure.Services.Interfaces;
using NServiceBus;

namespace Container.Elevated.Runtime.Provider
{
    internal class ElevatedProvider : IProvideElevation
    {
        private IDefineEnvironment Environment { get; set; }

        public ElevatedProvider(IDefineEnvironment environment)
        {
            this.Environment = environment;
        }

        public async Task StartAsync()
        {
            await PublishUpdateAsync();
        }

        public async Task PublishUpdateAsync()
        {
            // A point-to-point send to the named endpoint, not a publish to subscribers; the empty
            // lambda sets no StartUpdate properties.
            await Environment.MessageBus.Send("Evrania.Deployment", (StartUpdate a) => { });
        }
    }
}

/*
 * A command-bus consumer whose only setup is a fixed call to the base constructor.
 */
#region

using Dns.Services.Handlers;
using Infrastructure.Services.CommandBus;
using Infrastructure.Services.Interfaces;

#endregion

namespace Dns.Services.CommandBus
{
    public class DnsCommandBus : CommandBusConsumerBase
    {
        /// <summary>
        /// The names and flag are hard-coded, so every instance is configured alike.
        /// </summary>
        public DnsCommandBus(IDefineEnvironment environment) : base(environment, "Evrania.Dns", "Supervisor.Runtime", true)
        {
         
        }
    }
}

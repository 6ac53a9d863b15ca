/*
 * A command handler that only forwards the environment to its base constructor and adds no
 * behavior of its own.
 */
#region

using Infrastructure.Services.Handlers;
using Infrastructure.Services.Interfaces;

#endregion

namespace Dns.Services.Handlers
{
    public class DnsCommandHandler : CommandHandlerBase
    {
        public DnsCommandHandler(IDefineEnvironment environment) : base(environment)
        {
        }
    }
}

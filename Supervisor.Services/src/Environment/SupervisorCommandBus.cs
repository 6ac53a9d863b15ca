/*
 * Chooses a command handler for each endpoint container being registered. The base registration
 * runs first, then the container's Endpoint string is compared with eight fixed names, and a new
 * handler of the matching type is stored on the container. Every handler built here receives this
 * bus's Environment.
 */
namespace Supervisor.Services.Environment
{
    using System;
    using Handlers;
    using Infrastructure.Services.CommandBus;
    using Infrastructure.Services.Entities;
    using Infrastructure.Services.Interfaces;
    using Supervisor.Messages;

    public class SupervisorCommandBus : CommandBusProducerBase
    {
        public SupervisorCommandBus(
            IDefineEnvironment environment)
            : base(environment)
        {

        }

        /// <summary>
        /// Each call that matches an endpoint builds a new handler object, so no two containers
        /// share a handler instance.
        /// </summary>
        protected override void OnRegisterHandler(ContainerData container)
        {
            // The base registration runs before the match, so a handler assigned below replaces
            // whatever the base left in container.Handler.
            base.OnRegisterHandler(container);

            // The == comparison is exact and case-sensitive, so "evrania.dns" selects no branch.
            // An endpoint not listed here leaves container.Handler as the base call left it.
            if (container.Endpoint == "Evrania.Dns")
            {
                container.Handler = new DnsCommandHandler(Environment);
            }
            else if (container.Endpoint == "Evrania.Api")
            {
                container.Handler = new ApiCommandHandler(Environment);
            }
            else if (container.Endpoint == "Evrania.Frontend")
            {
                container.Handler = new FrontendCommandHandler(Environment);
            }
            else if (container.Endpoint == "Evrania.Diagnostics")
            {
                container.Handler = new DiagnosticsCommandHandler(Environment);
            }
            else if (container.Endpoint == "Evrania.Deployment")
            {
                container.Handler = new DeploymentCommandHandler(Environment);
            }
            else if (container.Endpoint == "Evrania.Network")
            {
                container.Handler = new NetworkCommandHandler(Environment);
            }
            else if (container.Endpoint == "Evrania.Scripting")
            {
                container.Handler = new ScriptingCommandHandler(Environment);
            }
            else if (container.Endpoint == "Evrania.Remediation")
            {
                container.Handler = new RemediationCommandHandler(Environment);
            }
        }
    }
}

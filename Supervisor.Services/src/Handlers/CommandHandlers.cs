/*
 * Declares one handler type for each endpoint name that SupervisorCommandBus recognises. Each type
 * derives from CommandHandlerBase and declares only a constructor that passes the environment
 * through to the base, so all of its behaviour comes from CommandHandlerBase.
 */
namespace Supervisor.Services.Handlers
{
    using Infrastructure.Services.Handlers;
    using Infrastructure.Services.Interfaces;
    using NServiceBus;
    using Supervisor.Messages;

    #region Command Handlers

    /// <summary>
    /// Created by SupervisorCommandBus for the Evrania.Api endpoint.
    /// </summary>
    public class ApiCommandHandler : CommandHandlerBase
    {
        /// <summary>
        /// The environment goes to the base unchanged, and this type keeps no state of its own.
        /// </summary>
        public ApiCommandHandler(IDefineEnvironment environment) : base(environment)
        {

        }
    }

    /// <summary>
    /// Bound only to the Evrania.Remediation endpoint; the other classes in this file follow the
    /// same pattern, one per endpoint.
    /// </summary>
    public class RemediationCommandHandler : CommandHandlerBase
    {
        public RemediationCommandHandler(IDefineEnvironment environment) : base(environment)
        {

        }
    }

    /// <summary>
    /// Created for the Evrania.Scripting endpoint.
    /// </summary>
    public class ScriptingCommandHandler : CommandHandlerBase
    {
        public ScriptingCommandHandler(IDefineEnvironment environment) : base(environment)
        {

        }
    }

    /// <summary>
    /// Created for the Evrania.Network endpoint.
    /// </summary>
    public class NetworkCommandHandler : CommandHandlerBase
    {
        public NetworkCommandHandler(IDefineEnvironment environment) : base(environment)
        {

        }
    }

    /// <summary>
    /// Created for the Evrania.Deployment endpoint.
    /// </summary>
    public class DeploymentCommandHandler : CommandHandlerBase
    {
        public DeploymentCommandHandler(IDefineEnvironment environment) : base(environment)
        {

        }
    }

    /// <summary>
    /// Created for the Evrania.Diagnostics endpoint.
    /// </summary>
    public class DiagnosticsCommandHandler : CommandHandlerBase
    {
        public DiagnosticsCommandHandler(IDefineEnvironment environment) : base(environment)
        {

        }
    }

    /// <summary>
    /// Created for the Evrania.Dns endpoint.
    /// </summary>
    public class DnsCommandHandler : CommandHandlerBase
    {
        public DnsCommandHandler(IDefineEnvironment environment) : base(environment)
        {

        }
    }

    /// <summary>
    /// Created for the Evrania.Frontend endpoint.
    /// </summary>
    public class FrontendCommandHandler : CommandHandlerBase
    {
        public FrontendCommandHandler(IDefineEnvironment environment) : base(environment)
        {

        }
    }

    #endregion
}

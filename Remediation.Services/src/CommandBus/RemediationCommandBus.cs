/*
 * Adds no behaviour of its own: every instance configures the shared command bus consumer base
 * with the same two names and flag, varying only the environment.
 */
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.CommandBus;

namespace Remediation.Services.CommandBus
{
	public class RemediationCommandBus : CommandBusConsumerBase
	{
		public RemediationCommandBus(IDefineEnvironment environment) : base(environment, "Evrania.Remediation", "Supervisor.Runtime", true)
		{
		}
	}
}

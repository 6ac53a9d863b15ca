/*
 * Adds no behaviour to the shared command handler base; it only forwards the environment.
 */
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Handlers;

namespace Remediation.Services.Handlers
{
	public class RemediationCommandHandler : CommandHandlerBase
	{
		public RemediationCommandHandler(IDefineEnvironment environment) : base(environment)
		{
		}
	}
}

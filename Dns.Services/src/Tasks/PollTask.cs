using Infrastructure.Services.Tasks;
using Infrastructure.Services.Interfaces;
using Dns.Services.Interfaces;

namespace Dns.Services.Tasks
{
	public class PollTask : TaskBase
	{
		public PollTask(IDefineEnvironment environment,
						IProvideRelay relay) : base(environment)
		{
			RelayProvider = relay;
		}
		
		private IProvideRelay RelayProvider { get; set; }

		protected override void OnExecute()
		{
			base.OnExecute();
			// The task waits for the poll, so the base class sees its completion and exceptions.
			RelayProvider.DoPoll().GetAwaiter().GetResult();
		}
	}
}

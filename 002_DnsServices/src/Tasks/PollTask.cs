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

		protected override async void OnExecute()
		{
			base.OnExecute();
			// The poll is awaited inside an async void override, so the base class cannot observe
			// its completion or exceptions.
			await RelayProvider.DoPoll();
		}
	}
}

/*
 * Periodic task that re-runs the connectivity provider's network check. It blocks until the
 * asynchronous check finishes, so the base task sees its completion and any exception.
 */
using Infrastructure.Services.Tasks;
using Infrastructure.Services.Interfaces;
using Dns.Services.Interfaces;

namespace Dns.Services.Tasks
{
	internal class OfflineTask : TaskBase
	{
		public OfflineTask(IDefineEnvironment environment, IProvideConnectivity connectivityProvider) : base(environment)
		{
			ConnectivityProvider = connectivityProvider;
		}

		private IProvideConnectivity ConnectivityProvider { get; set; }

		protected override void OnExecute()
		{
			base.OnExecute();
			ConnectivityProvider.ExecuteOfflineCheckAsync().GetAwaiter().GetResult();
			Environment.Log.Info($"OnExecute - ConnectivityProvider.ExecuteOfflineCheck returned.");
		}
	}
}

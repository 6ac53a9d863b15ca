using Deployment.Services.Interfaces;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Tasks;

namespace Deployment.Services.Tasks
{
    internal class SetProductTask : TaskBase
    {
        private readonly IProvideInstallation _installationProvider;

        public SetProductTask(IDefineEnvironment environment, IProvideInstallation provideInstallation) : base(environment)
        {
            _installationProvider = provideInstallation;
        }

        protected override void OnExecute()
        {
            base.OnExecute();

            // The returned task is not awaited, so this step can finish before the product event
            // is sent, and any failure inside it is never seen here.
            _installationProvider.SetProductAsync();
        }
    }
}

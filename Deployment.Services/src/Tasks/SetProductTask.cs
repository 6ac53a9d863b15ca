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

            // The task ends when the product event is sent, and a failure reaches the task base.
            _installationProvider.SetProductAsync().GetAwaiter().GetResult();
        }
    }
}

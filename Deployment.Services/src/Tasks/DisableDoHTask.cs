/*
 * Task that turns off DNS over HTTPS in the supported browsers through the installation provider.
 */
using Deployment.Services.Interfaces;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Tasks;

namespace Deployment.Services.Tasks
{
    internal class DisableDoHTask : TaskBase
    {
        public IProvideInstallation InstallationProvider { get; set; }

        public DisableDoHTask(IDefineEnvironment environment, IProvideInstallation provideInstallation) : base(environment)
        {
            InstallationProvider = provideInstallation;
        }

        protected override void OnExecute()
        {
            // The base step runs first; DisableDoH then returns early if the KeepDoH registry key
            // exists.
            base.OnExecute();

            InstallationProvider.DisableDoH();
        }
    }
}

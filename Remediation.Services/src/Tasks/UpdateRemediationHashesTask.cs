using Autofac;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Tasks;
using Quartz;
using Remediation.Services.Interfaces;

namespace Remediation.Services.Tasks
{
    /// <summary>
    /// This job has no concurrency attribute. It only sends a request, and each run sends another
    /// one.
    /// </summary>
    public class UpdateRemediationHashesTask : TaskBase
    {
        private IProvideRemediation RemediationProvider { get; set; }

        public UpdateRemediationHashesTask(IDefineEnvironment environment, IProvideRemediation remediationProvider) : base(environment)
        {
            this.RemediationProvider = remediationProvider;
        }

        /// <summary>
        /// Runs the base task work, then sends the hash request. The hashes arrive later, not
        /// through this call.
        /// </summary>
        protected override void OnExecute()
        {
            base.OnExecute();
            this.RemediationProvider.GetHashes();
        }
    }
}

using Autofac;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Tasks;
using Quartz;
using Remediation.Services.Interfaces;

namespace Remediation.Services.Tasks
{
    /// <summary>
    /// Quartz will not start this job while a previous run is still going, so two scans never walk
    /// and delete files at the same time.
    /// </summary>
    [DisallowConcurrentExecution]
    public class RemediationScanTask : TaskBase
    {
        private IProvideRemediation RemediationProvider { get; set; }

        public RemediationScanTask(IDefineEnvironment environment, IProvideRemediation remediationProvider) : base(environment)
        {
            this.RemediationProvider = remediationProvider;
        }

        /// <summary>
        /// Runs the base task work first, then the scan, returning when the scan finishes.
        /// </summary>
        protected override void OnExecute()
        {
            base.OnExecute();
            this.RemediationProvider.ScanForHashes();
        }
    }
}

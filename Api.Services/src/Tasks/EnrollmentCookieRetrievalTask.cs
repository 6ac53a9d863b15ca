/*
 * Runs the provider's enrollment cookie retrieval as a task visible only inside its assembly. The
 * constructor keeps the provider and sets the positive and negative trace texts. Execution runs
 * the base step first, then blocks on the retrieval and logs an info line once it returns.
 */
using Api.Services.Interfaces;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Tasks;

namespace Api.Services.Tasks
{
    internal class EnrollmentCookieRetrievalTask : TaskBase
    {
        public EnrollmentCookieRetrievalTask(IDefineEnvironment environment, IProvideCommunication communicationProvider)
            : base(environment)
        {
            CommunicationProvider = communicationProvider;
            PositiveTrace = "The Api container successfully checked the certificate renewal.";
            NegativeTrace = "The Api container encountered an error while attempting to renew the certificate.";
        }

        private IProvideCommunication CommunicationProvider { get; set; }

        protected override void OnExecute()
        {
            base.OnExecute();
            // Only the success path is logged here; failures reach the task base.
            CommunicationProvider.RetrieveEnrollmentCookiesAsync().GetAwaiter().GetResult();
            Environment.Log.Info("OnExecute - CommunicationProvider.RetrieveEnrollmentCookieAsync returned.");
        }
    }
}

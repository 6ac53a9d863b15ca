/*
 * Runs the provider's endpoint certificate update as a task, setting the positive and negative
 * trace texts held by the base class. Execution runs the base step first, then blocks on the
 * update, so the info line is written only after the update returns.
 */
using Api.Services.Interfaces;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Tasks;

namespace Api.Services.Tasks
{
    public class EndpointCertificateTask : TaskBase
    {
        public EndpointCertificateTask(IDefineEnvironment environment, IProvideCommunication communicationProvider)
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
            // The task waits for the check, so an exception from it reaches the task base.
            CommunicationProvider.UpdateEndpointCertificateAsync().GetAwaiter().GetResult();
            Environment.Log.Info("OnExecute - CommunicationProvider.GetEndpointCertificate returned.");
        }
    }
}

/*
 * Runs the provider's identity validation as a task, blocking until it completes and then logging
 * an info line; unlike some sibling tasks, no trace texts are set.
 */
using Api.Services.Interfaces;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Tasks;

namespace Api.Services.Tasks
{
    public class IdentityValidationTask : TaskBase
    {
        public IdentityValidationTask(IDefineEnvironment environment, IProvideCommunication communicationProvider)
            : base(environment)
        {
            CommunicationProvider = communicationProvider;
        }

        private IProvideCommunication CommunicationProvider { get; set; }

        protected override void OnExecute()
        {
            base.OnExecute();
            // Waiting synchronously keeps the log line after the validation, and an exception
            // skips the log.
            CommunicationProvider.ValidateIdentityAsync(null, true).GetAwaiter().GetResult();
            Environment.Log.Info("OnExecute - CommunicationProvider.ValidateIdentity returned.");
        }
    }
}

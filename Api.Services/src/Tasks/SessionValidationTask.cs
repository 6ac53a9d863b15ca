/*
 * Runs the provider's endpoint session update as a task: the base step runs first, then the task
 * blocks on the update and logs an info line once it returns.
 */
using Api.Services.Interfaces;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Tasks;

namespace Api.Services.Tasks
{
    public class SessionValidationTask : TaskBase
    {
        public SessionValidationTask(IDefineEnvironment environment, IProvideCommunication communicationProvider)
            : base(environment)
        {
            CommunicationProvider = communicationProvider;
        }

        private IProvideCommunication CommunicationProvider { get; set; }

        protected override void OnExecute()
        {
            base.OnExecute();
            // An exception here leaves OnExecute before the log line is written.
            CommunicationProvider.UpdateEndpointSessionsAsync().GetAwaiter().GetResult();
            Environment.Log.Info("OnExecute - CommunicationProvider.UpdateEndpointSessions returned.");
        }
    }
}

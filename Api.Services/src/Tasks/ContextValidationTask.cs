/*
 * Wraps the communication provider's context validation as a task: the constructor keeps the
 * provider, and execution runs the base step first, then blocks until the asynchronous validation
 * finishes.
 */
using Api.Services.Interfaces;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Tasks;

namespace Api.Services.Tasks
{
    public class ContextValidationTask : TaskBase
    {
        public ContextValidationTask(IDefineEnvironment environment, IProvideCommunication communicationProvider)
            : base(environment)
        {
            CommunicationProvider = communicationProvider;
        }

        private IProvideCommunication CommunicationProvider { get; set; }

        protected override void OnExecute()
        {
            base.OnExecute();
            // GetResult rethrows the validation's original exception rather than wrapping it in an
            // AggregateException.
            CommunicationProvider.ValidateContextAsync().GetAwaiter().GetResult();
        }
    }
}

/*
 * Runs one step that tells the communication provider to update the endpoint policies, blocking
 * until the asynchronous call finishes. The constructor stores the provider and sets the success
 * and failure trace texts. OnExecute calls the base step first, then the update, and logs only if
 * the update returned without throwing.
 */
using Api.Services.Interfaces;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Tasks;

namespace Api.Services.Tasks
{
    public class EndpointPoliciesTask : TaskBase
    {
        public EndpointPoliciesTask(IDefineEnvironment environment, IProvideCommunication communicationProvider)
            : base(environment)
        {
            CommunicationProvider = communicationProvider;
            PositiveTrace = "The Api container successfully updated the endpoint policies.";
            NegativeTrace = "The Api container encountered an error while attempting to update the endpoint policies.";
        }

        private IProvideCommunication CommunicationProvider { get; set; }

        protected override void OnExecute()
        {
            base.OnExecute();
            // The log text names GetEndpointPolicies while the call is
            // UpdateEndpointPoliciesAsync; keep both in mind when searching logs.
            CommunicationProvider.UpdateEndpointPoliciesAsync().GetAwaiter().GetResult();
            Environment.Log.Info("OnExecute - CommunicationProvider.GetEndpointPolicies returned.");
        }
    }
}

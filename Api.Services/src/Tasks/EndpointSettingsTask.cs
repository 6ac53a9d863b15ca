/*
 * Runs one step that asks the communication provider to update the endpoint settings, handing it
 * ResiliencePolicies.Default and blocking until the call finishes. Construction stores the
 * provider and sets both trace texts. OnExecute runs the base step before the update, and the info
 * line is written only after the update completes without an exception.
 */
using Api.Services.Entities;
using Api.Services.Interfaces;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Tasks;

namespace Api.Services.Tasks
{
    public class EndpointSettingsTask : TaskBase
    {
        public EndpointSettingsTask(IDefineEnvironment environment, IProvideCommunication communicationProvider)
            : base(environment)
        {
            CommunicationProvider = communicationProvider;
            PositiveTrace = "The Api container successfully updated the endpoint settings.";
            NegativeTrace = "The Api container encountered an error while attempting to update the endpoint settings.";
        }

        private IProvideCommunication CommunicationProvider { get; set; }

        protected override void OnExecute()
        {
            base.OnExecute();
            // ResiliencePolicies.Default is the only task here that passes a retry or resilience
            // policy explicitly to the provider.
            CommunicationProvider.UpdateEndpointSettingsAsync(ResiliencePolicies.Default).GetAwaiter().GetResult();
            Environment.Log.Info("OnExecute - CommunicationProvider.GetEndpointSettings returned.");
        }
    }
}

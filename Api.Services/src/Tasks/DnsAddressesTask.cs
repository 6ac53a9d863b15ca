using Api.Services.Interfaces;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Tasks;

namespace Api.Services.Tasks
{
    public class DnsAddressesTask : TaskBase
    {
        public DnsAddressesTask(IDefineEnvironment environment, IProvideCommunication communicationProvider)
            : base(environment)
        {
            CommunicationProvider = communicationProvider;
            // PositiveTrace and NegativeTrace are set here but never read in this class; any use
            // of them lies in TaskBase.
            PositiveTrace = "The Api container successfully updated the dns server addresses.";
            NegativeTrace = "The Api container encountered an error while attempting to update the dns server addresses.";
        }

        private IProvideCommunication CommunicationProvider { get; set; }

        protected override void OnExecute()
        {
            base.OnExecute();
            // The task waits for the update, so the log line below is only written when the
            // update completes without throwing, and a failure reaches the task base.
            CommunicationProvider.UpdateDnsAddressesAsync().GetAwaiter().GetResult();
            Environment.Log.Info("OnExecute - CommunicationProvider.GetDnsAddresses returned.");
        }
    }
}

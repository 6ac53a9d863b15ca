using Frontend.Services.Interfaces;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Tasks;

namespace Frontend.Services.Tasks
{
    /// <summary>
    /// Ends an update download as failed once its progress has stopped arriving.
    /// </summary>
    public class UpdateTimeOutTask : TaskBase
    {
        private IProvidePresentation PresentationProvider { get; set; }

        public UpdateTimeOutTask(IDefineEnvironment environment, IProvidePresentation presentationProvider) : base(environment)
        {
            PresentationProvider = presentationProvider;
        }

        protected override void OnExecute()
        {
            base.OnExecute();
            PresentationProvider.DisplayUpdateTimeOut();
        }
    }
}

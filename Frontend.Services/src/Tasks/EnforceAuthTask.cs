using Frontend.Services.Interfaces;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Tasks;

namespace Frontend.Services.Tasks
{
    /// <summary>
    /// Reminds the user to sign in while the settings enforce it (at most once a day).
    /// </summary>
    public class EnforceAuthTask : TaskBase
    {
        private IProvidePresentation PresentationProvider { get; set; }

        public EnforceAuthTask(IDefineEnvironment environment, IProvidePresentation presentationProvider) : base(environment)
        {
            PresentationProvider = presentationProvider;
        }

        protected override void OnExecute()
        {
            base.OnExecute();
            PresentationProvider.DisplayEnforceAuth();
        }
    }
}

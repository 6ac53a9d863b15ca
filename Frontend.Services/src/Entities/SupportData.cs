using System.Windows.Input;

namespace Frontend.Services.Entities
{
    /// <summary>
    /// The support page: log upload and export (behind the privacy consent) and the diagnostics window.
    /// </summary>
    public class SupportData : SecondaryDataBase
    {
        private bool _isPrivacyAccepted;

        public bool IsPrivacyAccepted
        {
            get { return _isPrivacyAccepted; }
            set { SetProperty(ref _isPrivacyAccepted, value); }
        }

        public ICommand Upload { get; set; }

        public ICommand Export { get; set; }

        public ICommand Open { get; set; }

        public ICommand Diagnose { get; set; }
    }
}

/*
 * Status value holding certificate text plus a Display command. Content goes through SetProperty;
 * Display is a plain auto-property.
 */
using System.Windows.Input;
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    public class StatusInfoCertificateValue : StatusInfoValueBase
    {
        private string _content;

        public string Content
        {
            get { return _content; }
            set { SetProperty(ref _content, value); }
        }

        public ICommand Display { get; set; }
    }
}

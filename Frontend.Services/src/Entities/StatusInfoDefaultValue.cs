/*
 * Plain text status value, which StatusInfo uses as the initial Value of every new row.
 */
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    public class StatusInfoDefaultValue : StatusInfoValueBase
    {
        private string _content;

        public string Content
        {
            get { return _content; }
            set { SetProperty(ref _content, value); }
        }
    }
}

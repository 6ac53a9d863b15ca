/*
 * Status value holding a nullable bool, so a row can hold true, false or no value.
 */
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    public class StatusInfoBooleanValue : StatusInfoValueBase
    {
        private bool? _content;

        public bool? Content
        {
            get { return _content; }
            set { SetProperty(ref _content, value); }
        }
    }
}

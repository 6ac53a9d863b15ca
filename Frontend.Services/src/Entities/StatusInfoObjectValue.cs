using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    /// <summary>
    /// A profile value as an endpoint reported it.
    /// </summary>
    public class StatusInfoObjectValue : StatusInfoValueBase
    {
        private object _content;

        public object Content
        {
            get { return _content; }
            set { SetProperty(ref _content, value); }
        }
    }
}

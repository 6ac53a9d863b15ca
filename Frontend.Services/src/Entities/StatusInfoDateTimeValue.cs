/*
 * Status value holding a nullable DateTime, updated through the inherited SetProperty.
 */
using System;
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    public class StatusInfoDateTimeValue : StatusInfoValueBase
    {
        private DateTime? _content;

        public DateTime? Content
        {
            get { return _content; }
            set { SetProperty(ref _content, value); }
        }
    }
}

/*
 * Carries the page address and document title that WebControl reports when a load completes.
 */
namespace Frontend.Services.Controls
{
    using System;

    public class FederationParameter
    {
        public FederationParameter(Uri url, string title)
        {
            Url = url;
            Title = title;
        }

        public Uri Url { get; }

        public string Title { get; }
    }
}

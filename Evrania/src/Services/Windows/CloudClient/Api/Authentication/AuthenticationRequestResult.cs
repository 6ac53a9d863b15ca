using System.Net;
using Evrania.Services.Windows.CloudClient.Api.Binding;

namespace Evrania.Services.Windows.CloudClient.Api.Authentication
{
    /// <summary>
    /// What a sign-in request came back with: the HTTP status, its description, and the binding
    /// it issued (for a two-step sign-in, the first-step binding).
    /// </summary>
    public class AuthenticationRequestResult
    {
        public HttpStatusCode HttpStatusCode { get; set; }

        public string StatusDescription { get; set; }

        public ApiBinding TwoStepAuthenticationBinding { get; set; }
    }
}

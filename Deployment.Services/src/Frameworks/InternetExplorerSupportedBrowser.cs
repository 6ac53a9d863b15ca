using System.Threading.Tasks;
using Api.Messages.Events;
using Deployment.Messages.Requests;
using Infrastructure.Services.Interfaces;
using NServiceBus;

namespace Deployment.Services.Frameworks
{
    /// <summary>
    /// Internet Explorer keeps its cookies per user, so the user's frontend writes the cookie:
    /// it is sent there with IEAddCookieRequest.
    /// </summary>
    public class InternetExplorerSupportedBrowser
    {
        public InternetExplorerSupportedBrowser(IDefineEnvironment environment)
        {
            Environment = environment;
        }

        private IDefineEnvironment Environment { get; }

        public async Task AddCookie(string sid, EnrollmentCookie cookie)
        {
            await Environment.MessageBus.Send<IEAddCookieRequest>("Evrania.Frontend", r =>
            {
                r.User = sid;
                r.Cookie = $"{cookie.Name}={cookie.Value}; path={cookie.Path}; domain={cookie.Domain}; expires={cookie.Expiry:R}" + (cookie.HTTPOnly ? "; HttpOnly" : string.Empty);
            });
        }

        public override string ToString() => "Internet Explorer 11";
    }
}

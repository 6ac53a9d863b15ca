/*
 * Takes single sign-on data and returns a SAML key with a success flag.
 */
using Evrania.Services.Windows.Interfaces.Data.Authentication;

namespace Evrania.Services.Windows.CloudClient.Api.Authentication
{
    public interface ITunnelledSsoAuthenticator
    {
        void TunneledSsoAuthCallback(SingleSignOnData ssoData, out string samlKey, out bool success);
    }
}

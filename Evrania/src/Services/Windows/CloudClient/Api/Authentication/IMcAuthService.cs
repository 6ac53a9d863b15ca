/*
 * Declares the authentication service surface. Authenticate takes the same inputs as
 * IAuthenticationProvider.GetAuthentication, plus an optional provider. GetSsoData returns single
 * sign-on data for a mailbox. TestAuthentication runs a trial with a chosen method and parameters.
 * Logout takes an ApiBinding and returns a flag.
 */
using Api.Services.Security.Provider;
using Evrania.Services.Windows.CloudClient.Api.Authentication;
using Evrania.Services.Windows.CloudClient.Api.Binding;
using Evrania.Services.Windows.Interfaces.Data;
using Evrania.Services.Windows.Interfaces.Data.Authentication;
using System;
using System.Collections.Specialized;


namespace Evrania.Services.Windows.CloudClient.Api.Authentication
{
    public interface IMcAuthService
    {
        McAuthServiceResponse Authenticate(Uri serviceUrl, string mailboxAddress, 
            AuthMethodType authMethodType, NameValueCollection parameters,
            ITunnelledIntergatedAuthenticator authenticator, ITunnelledSsoAuthenticator ssoAuthenticator, 
            string oldToken = null, IAuthenticationProvider authProvider = null);

        SingleSignOnData GetSsoData(Uri serviceUrl, string mailboxAddress);

        McAuthTestAuthenticationResponse TestAuthentication(Uri serviceUrl, string mailboxAddress,
            AuthMethodType authMethodType, NameValueCollection parameters);

        bool Logout(ApiBinding binding);
    }
}

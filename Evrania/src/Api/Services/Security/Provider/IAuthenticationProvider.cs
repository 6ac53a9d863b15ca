/*
 * Declares the factory contract that builds an IAuthentication from a method type, service URL,
 * mailbox address, parameters and the tunnelled integrated and single sign-on callbacks. The old
 * token and two-step binding may be omitted and default to null.
 */
using Evrania.Services.Windows.CloudClient.Api.Authentication;
using Evrania.Services.Windows.CloudClient.Api.Binding;
using Evrania.Services.Windows.Interfaces.Data.Authentication;
using System;
using System.Collections.Specialized;

namespace Api.Services.Security.Provider
{
    public interface IAuthenticationProvider
    {
        IAuthentication GetAuthentication(
            AuthMethodType authMethodType,
            Uri serviceUrl,
            string mailboxAddress,
            NameValueCollection parameters,
            ITunnelledIntergatedAuthenticator authenticator,
            ITunnelledSsoAuthenticator ssoAuthenticator,
            string oldToken = null,
            ApiBinding twoStepBinding = null
            );
    }
}

/*
 * Two contracts for one login attempt. Authenticate yields a token and an ApiBinding. A request's
 * Execute yields an AuthenticationRequestResult.
 */
using Evrania.Services.Windows.CloudClient.Api.Binding;

namespace Evrania.Services.Windows.CloudClient.Api.Authentication
{
    public interface IAuthentication
    {
        IAuthenticationResponse Authenticate();
    }

    public interface IAuthenticationRequest
    {
        AuthenticationRequestResult Execute();
    }

    public interface IAuthenticationResponse
    {
        string Token { get; set; }
        ApiBinding ApiBinding { get; set; }
    }
}

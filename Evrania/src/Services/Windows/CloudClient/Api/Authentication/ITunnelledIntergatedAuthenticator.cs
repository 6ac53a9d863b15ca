/*
 * Answers a tunnelled integrated-auth challenge and realm, returning a reply and completion flag.
 */
namespace Evrania.Services.Windows.CloudClient.Api.Authentication
{
    public interface ITunnelledIntergatedAuthenticator
    {
        void TunneledIntegratedAuthCallback(string challenge, string realm, out string rchallenge, out bool completed);
        string ClientSessionId { get; }
    }
}

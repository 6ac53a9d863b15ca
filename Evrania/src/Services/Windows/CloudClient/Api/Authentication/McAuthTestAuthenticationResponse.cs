using Evrania.Services.Windows.Interfaces.Data.Authentication;

namespace Evrania.Services.Windows.CloudClient.Api.Authentication
{
    /// <summary>
    /// The outcome of trying a sign-in method without keeping the binding.
    /// </summary>
    public class McAuthTestAuthenticationResponse
    {
        public TestLoginResult Result { get; set; }
    }
}

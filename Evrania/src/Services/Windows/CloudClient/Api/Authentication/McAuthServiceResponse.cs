/*
 * Holds the binding that a successful sign-in returned to its caller.
 */
using Evrania.Services.Windows.CloudClient.Api.Binding;

namespace Evrania.Services.Windows.CloudClient.Api.Authentication
{
    public class McAuthServiceResponse : IMcAuthServiceResponse
    {
        public ApiBinding ApiBinding { get; set; }
    }
}

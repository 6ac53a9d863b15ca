/*
 * Exposes the ApiBinding carried by an authentication service response.
 */
using Evrania.Services.Windows.CloudClient.Api.Binding;

namespace Evrania.Services.Windows.CloudClient.Api.Authentication
{
    public interface IMcAuthServiceResponse
    {
        ApiBinding ApiBinding { get; set; }
    }
}

/*
 * Lifecycle contract: initialise, start asynchronously, stop, and run an offline check.
 */
using System.Threading.Tasks;

namespace Dns.Services.Interfaces
{
    public interface IProvideConnectivity
    {
        void Initialise();
        Task StartAsync();
        void Stop();
        Task ExecuteOfflineCheckAsync();
    }
}

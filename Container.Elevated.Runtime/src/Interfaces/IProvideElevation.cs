/*
 * Contract with one awaitable start method; ElevatedProvider is registered as its single instance.
 */
using System.Threading.Tasks;

namespace Container.Elevated.Runtime.Interfaces

{
    internal interface IProvideElevation
    {
        Task StartAsync();
    }
}

/*
 * Asynchronous handler contract that handles one message of type T with a handler context.
 */
using System.Threading.Tasks;
using NServiceBus;

namespace Infrastructure.Services.Interfaces
{
    public interface IHandleCommands<T>
    {
        Task Handle(T message, ICommandHandlerContext context);
    }
}

/*
 * Command bus contract: Start before sending, Stop to release, Send by destination, and SendTo for
 * one specific endpoint.
 */
using Infrastructure.Messages.Commands;

namespace Infrastructure.Services.Interfaces
{
    public interface IDefineCommandBus
    {
        IDefineEnvironment Environment { get; set; }

        void Start();
        void Stop();
        void Send<T>(string destination, T command) where T : Command;
        void SendTo<T>(string specificDestination, T command) where T : Command;
    }
}

/*
 * Abstract base for a command bus: subclasses supply Start and Stop, while the default Send and
 * SendTo only stamp the command with the current process identifier. An override that calls the
 * base method keeps that stamp.
 */
using Infrastructure.Messages.Commands;
using Infrastructure.Services.Interfaces;
using System;
using System.Diagnostics;

namespace Infrastructure.Services.CommandBus
{
    public abstract class CommandBusBase : IDefineCommandBus
    {
        public CommandBusBase(IDefineEnvironment environment)
        {
            Environment = environment;
        }

        public IDefineEnvironment Environment { get; set; }

        public abstract void Start();

        public abstract void Stop();

        public virtual void Send<T>(string destination, T command)
            where T : Command
        {
            // The destination is not used here. Setting the identifier is the only change these
            // base methods make.
            command.ProcessIdentifier = Process.GetCurrentProcess().Id;
        }

        public virtual void SendTo<T>(string specificDestination, T command)
            where T : Command
        {
            command.ProcessIdentifier = Process.GetCurrentProcess().Id;
        }
    }
}

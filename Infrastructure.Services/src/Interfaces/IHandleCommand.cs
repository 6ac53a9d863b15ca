/*
 * Command dispatch contract: Register ties an action to a command type, and Invoke dispatches a
 * command and returns a bool.
 */
using System;
using Infrastructure.Messages.Commands;

namespace Infrastructure.Services.Interfaces
{
    public interface IHandleCommand
    {
        IDefineEnvironment Environment { get; set; }

        void Register<TCommand>(Action<TCommand> action) where TCommand : Command;
        bool Invoke(Command cmd);
    }
}

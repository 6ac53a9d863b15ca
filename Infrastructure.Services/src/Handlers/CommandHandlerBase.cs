/*
 * Routes each command to a handler method found by reflection. The constructor scans the
 * subclass's IHandleCommands<> interfaces and registers one delegate per command type. Invoke then
 * looks up the delegate by the command's exact runtime type and calls it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Infrastructure.Messages.Commands;
using Infrastructure.Services.Interfaces;

namespace Infrastructure.Services.Handlers
{
    public abstract class CommandHandlerBase : IHandleCommand
    {
        public CommandHandlerBase(IDefineEnvironment environment)
        {
            Environment = environment;

            // This runs inside the base constructor, before any derived constructor body.
            // Registration relies only on reflection over GetType().
            RegisterHandlers();
        }

        public IDefineEnvironment Environment { get; set; }

        public bool Invoke(Command command)
        {
            var handler = GetHandler(command);

            // Lookup uses the exact runtime type, so a subclass of a registered command type finds
            // no handler and yields false.
            if (handler == null)
            {
                return false;
            }

            handler.DynamicInvoke(command);

            return true;
        }

        public void Register<TCommand>(Action<TCommand> action)
            where TCommand : Command
        {
            // Dictionary.Add throws on a duplicate key, so registering the same command type twice
            // fails.
            Handlers.Add(typeof(TCommand), new CommunicationHandler<TCommand>(action.Invoke));
        }

        private Dictionary<Type, Delegate> Handlers { get; } = new Dictionary<Type, Delegate>();

        private void RegisterHandlers()
        {
            var targetInterfaces = GetType().GetInterfaces().Where(interfaceType => interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == typeof(IHandleCommands<>)).ToArray();

            foreach (var targetInterface in targetInterfaces)
            {
                var methods = GetType().GetInterfaceMap(targetInterface).TargetMethods;

                foreach (var method in methods)
                {
                    // Only the first parameter that is assignable to Command is used. Interface
                    // methods without such a parameter are skipped.
                    var parameter = method.GetParameters().FirstOrDefault(p => typeof(Command).IsAssignableFrom(p.ParameterType));

                    if (parameter == null)
                    {
                        continue;
                    }

                    var genericMethod = GetType().GetMethod(nameof(Register), BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

                    if (genericMethod == null)
                    {
                        continue;
                    }

                    // Register is closed over the parameter's type and given a lambda. That lambda
                    // calls the mapped method with two arguments: the command and null.
                    genericMethod.MakeGenericMethod(parameter.ParameterType).Invoke(this, new object[] {(Action<Command>) (c => { method.Invoke(this, new object[] {c, null}); })});
                }
            }
        }

        private Delegate GetHandler(Command command)
        {
            var type = command.GetType();

            return Handlers.ContainsKey(type) ? Handlers[type] : null;
        }

        private delegate void CommunicationHandler<in TCommand>(TCommand t)
            where TCommand : Command;
    }
}

/*
 * Connects a consumer process to a producer over a named-pipe client. Incoming commands go to a
 * command handler resolved from the environment registry, and outgoing commands are pushed back
 * through the same pipe. Start must run before Send or Stop, because Start creates the handler and
 * the transport. Start also registers a StopEnvironment action that stops the whole environment.
 * Each received message is accepted only when its ProcessIdentifier equals the process id of the
 * pipe's server side. Any other message is logged and dropped.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Autofac;
using Infrastructure.Messages.Commands;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Transports.Pipes;

namespace Infrastructure.Services.CommandBus
{
    public class CommandBusConsumerBase : CommandBusBase
    {
        public CommandBusConsumerBase(IDefineEnvironment environment, string endpoint, string producer = "Supervisor.Runtime", bool needsUniqueness = true)
            : base(environment)
        {
            Endpoint = endpoint;
            Producer = producer;
            NeedsToBeUnique = needsUniqueness;
        }

        private string Producer { get; }
        private string Endpoint { get; set; }
        private bool NeedsToBeUnique { get; set; }
        private IHandleCommand Handler { get; set; }
        private NamedPipeClient<object> Transport { get; set; }

        public override void Start()
        {
            Environment.Log.Info("Start - Start the transport");

            Handler = Environment.Registry.Resolve<IHandleCommand>();
            Handler.Register<StopEnvironment>(Handle);

            // When uniqueness is needed, the current process id is appended to the endpoint:
            // endpoint "Worker" in process 4120 gives "Worker4120". This matches the producer's
            // per-process pipe name of endpoint plus process identifier.
            var endpoint = Endpoint + (NeedsToBeUnique ? Process.GetCurrentProcess().Id.ToString() : "");
            Transport = new NamedPipeClient<object>(endpoint, Producer, ".");
            Transport.Disconnected += OnProducerDisconnected;
            Transport.ServerMessage += OnProducerMessage;
            Transport.Start();
        }

        public override void Stop()
        {
            Environment.Log.Info("Stop - Stop the transport");

            // Transport is only assigned in Start, so Stop needs a prior Start.
            Transport.Disconnected -= OnProducerDisconnected;
            Transport.ServerMessage -= OnProducerMessage;
            Transport.Stop();
        }

        public override void Send<T>(string destination, T command)
        {
            base.Send(destination, command);

            // Transport stays null until Start runs, so sending earlier throws.
            if (Transport == null)
            {
                throw new InvalidOperationException("Transport must be connected prior to sending commands.");
            }

            Transport.PushMessage(command);
        }

        public override void SendTo<T>(string destination, T command)
        {
            // A consumer has a single pipe to its producer, so it cannot address one named
            // endpoint and always throws.
            throw new InvalidOperationException("You can't sent to a specific endpoint as a consumer");
        }

        private void OnProducerDisconnected(NamedPipeConnection<object, object> connection)
        {
            Environment.Log.Info($"OnProducerDisconnected - Connection name: {connection.Name}");
        }

        private void OnProducerMessage(NamedPipeConnection<object, object> connection, object message)
        {
            // The message is cast to Command, so a non-Command payload throws
            // InvalidCastException. A command whose process id differs from the server's is
            // rejected before it reaches the handler.
            if (!IsCommandValid((Command)message, connection.Handle))
            {
                Environment.Log.Error($"OnProducerMessage - Invalid command detected. Handle = {connection.Handle} for message {message}");
                return;
            }

            Environment.Log.Info($"OnProducerMessage - Message received: {message}");
            Handler.Invoke((Command)message);
        }

        private void Handle(StopEnvironment command)
        {
            Environment.Log.Info("Handle.StopEnvironment - Command received.");
            Environment.Stop();
        }

        /// <summary>
        /// Compares the command's claimed process id with the id of the server process on the other
        /// end of the pipe handle.
        /// </summary>
        private bool IsCommandValid(Command command, SafeHandle handle)
        {
            return command.ProcessIdentifier == NamedPipeUtility.GetServerProcessIdentifier(handle);
        }
    }
}

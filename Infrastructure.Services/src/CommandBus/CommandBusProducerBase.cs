/*
 * Hosts named-pipe servers for containers and tracks the containers in a list guarded by a static
 * lock shared by every instance. A container without process identifiers gets one pipe named after
 * its endpoint. A container with identifiers gets one pipe per identifier, named endpoint plus id.
 * Start(container, sessionId) opens pipes and registers the container; Stop(container, sessionId)
 * closes all of its pipes for session 0, or only those of processes in the given session
 * otherwise. Stop() closes everything and nulls the list, after which Send and SendTo throw.
 * Consumer messages are validated against the client process id and passed to the owning
 * container's handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Infrastructure.Messages.Commands;
using Infrastructure.Services.Entities;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Transports.Pipes;

namespace Infrastructure.Services.CommandBus
{
    public class CommandBusProducerBase : CommandBusBase
    {
        /// <summary>
        /// Static, so all producer instances serialize their container and transport changes
        /// against each other.
        /// </summary>
        private static readonly ReaderWriterLockSlim Lock = new ReaderWriterLockSlim();

        public CommandBusProducerBase(IDefineEnvironment environment)
            : base(environment)
        {
        }

        /// <summary>
        /// Stop() sets this to null, which is what makes later Send and SendTo calls throw.
        /// </summary>
        private List<ContainerData> Containers { get; set; } = new List<ContainerData>();

        /// <summary>
        /// Does nothing; pipes are only opened per container through the overload below.
        /// </summary>
        public override void Start()
        {
        }

        /// <summary>
        /// OnRegisterHandler runs before any pipe starts, so a subclass can prepare the container
        /// before messages can arrive.
        /// </summary>
        public void Start(ContainerData container, uint sessionId)
        {
            Environment.Log.Debug($"Start - Start {container.Endpoint} command bus producer.");

            OnRegisterHandler(container);

            if (container.Transports == null) { container.Transports = new List<object>(); }
            if (container.ProcessIdentifiers == null)
            {
                Environment.Log.Debug($"Start - Starting anonymous container");

                // Anonymous container: the pipe name is the endpoint alone and the process
                // identifier passed is 0.
                var transport = new NamedPipeServer<object>(container.Endpoint, 0, GetPipeSecurity());
                transport.ClientDisconnected += OnConsumerDisconnected;
                transport.ClientMessage += OnConsumerMessage;

                try
                {
                    Lock.EnterWriteLock();
                    container.Transports.Add(transport);
                }
                finally
                {
                    Lock.ExitWriteLock();
                }

                transport.Start();
            }
            else
            {
                try
                {
                    // The upgradeable read lock lets the loop read Transports while the nested
                    // write lock adds each new pipe.
                    Lock.EnterUpgradeableReadLock();
                    // Starts at the current transport count, so only identifiers past those that
                    // already have a pipe get one. With 2 transports and identifiers [10, 20, 30,
                    // 40], it opens "Endpoint30" and "Endpoint40".
                    for (var x = container.Transports.Count; x < container.ProcessIdentifiers.Count; x++)
                    {
                        var processId = container.ProcessIdentifiers[x];

                        var transport = new NamedPipeServer<object>(container.Endpoint + processId.ToString(), processId, GetPipeSecurity());
                        transport.ClientDisconnected += OnConsumerDisconnected;
                        transport.ClientMessage += OnConsumerMessage;

                        try
                        {
                            Lock.EnterWriteLock();
                            container.Transports.Add(transport);
                        }
                        finally
                        {
                            Lock.ExitWriteLock();
                        }

                        transport.Start();
                    }
                }
                finally
                {
                    Lock.ExitUpgradeableReadLock();
                }
            }

            // For session 0 the container is always added. For any other session it is added only
            // when no tracked container has the same endpoint.
            if (sessionId == 0 || !Containers.Any(c => c.Endpoint == container.Endpoint))
            {
                try
                {
                    Lock.EnterWriteLock();
                    Containers.Add(container);
                }
                finally
                {
                    Lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Runs wholly under the write lock. Session 0 stops and unsubscribes every pipe, clears
        /// Transports and untracks the container. Other sessions stop only the pipes of associated
        /// processes in that session, and the container stays tracked.
        /// </summary>
        public void Stop(ContainerData container, uint sessionId)
        {
            try
            {
                Lock.EnterWriteLock();
                if (container.Transports != null)
                {
                    if (sessionId == 0)
                    {
                        foreach (var transport in container.Transports)
                        {
                            var server = transport as NamedPipeServer<object>;
                            if (server != null)
                            {
                                Environment.Log.Debug($"Stop - {container.Endpoint} - Stop the command bus producer. Disconnecting transport pipe: {server.Name}");
                                server.ClientDisconnected -= OnConsumerDisconnected;
                                server.ClientMessage -= OnConsumerMessage;
                                server.Stop();
                            }
                            else
                            {
                                Environment.Log.Warn($"Stop - {container.Endpoint} - Stop the command bus producer. No transport pipe found.");
                            }
                        }

                        // Clearing resets the count that Start's loop begins from, so a later
                        // Start recreates pipes from the first identifier.
                        container.Transports.Clear();
                        Containers.Remove(container);
                    }
                    else
                    {
                        if (container.AssociatedProcesses != null)
                        {
                            foreach (var proc in container.AssociatedProcesses)
                            {
                                if (proc.SessionId == sessionId)
                                {
                                    // A process's pipe is found by name: process 4120 on endpoint
                                    // "Worker" matches "Worker4120".
                                    var transport = container.Transports.FirstOrDefault(t => (t as NamedPipeServer<object>).Name == container.Endpoint + proc.Id.ToString());
                                    if (transport != null)
                                    {
                                        var server = transport as NamedPipeServer<object>;
                                        Environment.Log.Debug($"Stop - {container.Endpoint} - Stop the command bus producer. Disconnecting transport pipe: {server.Name}");
                                        server.ClientDisconnected -= OnConsumerDisconnected;
                                        server.ClientMessage -= OnConsumerMessage;
                                        server.Stop();
                                        // Removal is safe here because the loop enumerates
                                        // AssociatedProcesses, not Transports.
                                        container.Transports.Remove(transport);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                Lock.ExitWriteLock();
            }
        }

        public override void Stop()
        {
            Environment.Log.Info($"Stop - Stop the command bus producers for all containers.");

            // Every container's pipes are stopped and its handlers removed, as a session 0 stop does.
            Containers?.ToList().ForEach(container => Stop(container, 0));

            try
            {
                Lock.EnterWriteLock();
                // After this, Send and SendTo throw, and OnConsumerMessage finds no container.
                Containers = null;
            }
            finally
            {
                Lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Broadcasts the command to every pipe of the container whose endpoint equals the
        /// destination.
        /// </summary>
        public override void Send<T>(string destination, T command)
        {
            base.Send(destination, command);

            if (Containers == null)
            {
                throw new InvalidOperationException("Transports must be connected prior to sending commands.");
            }

            List<object> transports = null;

            try
            {
                Lock.EnterReadLock();
                // The transport list is copied under the lock, so the loop below runs over a list
                // that Start and Stop do not change.
                transports = Containers.FirstOrDefault(t => t.Endpoint == destination)?.Transports?.ToList();
            }
            finally
            {
                Lock.ExitReadLock();
            }

            // Null when no container has that endpoint or its Transports is null. An empty list
            // passes this check and sends nothing.
            if (transports == null)
            {
                throw new InvalidOperationException("Transports must exist prior to sending");
            }

            foreach (var transport in transports)
            {
                var server = transport as NamedPipeServer<object>;
                if (server == null)
                {
                    Environment.Log.Error("CommandBusProducer - Send: Transport to send to gone null!");
                    continue;
                }
                server.PushMessage(command);
            }
        }

        /// <summary>
        /// Sends to exactly one pipe, chosen by its full name (such as "Worker4120"), searching
        /// across all containers.
        /// </summary>
        public override void SendTo<T>(string destination, T command)
        {
            base.Send(destination, command);

            if (Containers == null)
            {
                throw new InvalidOperationException("Transports must be connected prior to sending commands.");
            }

            List<object> transports = null;
            object transport = null;

            try
            {
                Lock.EnterReadLock();
                // Takes the first container owning a pipe with that name and returns its live
                // list, not a copy.
                transports = Containers.FirstOrDefault(c => c.Transports?.Any(t => (t as NamedPipeServer<object>).Name == destination) == true)?.Transports;
                transport = transports?.FirstOrDefault(t => (t as NamedPipeServer<object>).Name == destination);
            }
            finally
            {
                Lock.ExitReadLock();
            }

            if (transports == null)
            {
                throw new InvalidOperationException("Transports must exist prior to sending");
            }

            if (transport == null)
            {
                throw new ArgumentException("Endpoint to send to is unknown");
            }

            (transport as NamedPipeServer<object>).PushMessage(command);
        }

        private void Send(NamedPipeConnection<object, object> connection, Command command)
        {
            base.Send(null, command);
            connection.PushMessage(command);
        }

        /// <summary>
        /// Grants read and write to the built-in Users group and to LocalSystem; subclasses can
        /// override this to change the rules.
        /// </summary>
        protected virtual void OnConfigureSecurity(PipeSecurity security)
        {
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        }

        /// <summary>
        /// Hook run at the start of Start(container, sessionId); the default does nothing.
        /// </summary>
        protected virtual void OnRegisterHandler(ContainerData container)
        {
        }

        /// <summary>
        /// Walks every container, pipe and live connection under the read lock and returns the
        /// owner of the given connection, or null if none has it.
        /// </summary>
        private ContainerData GetContainerFromPipe(NamedPipeConnection<object, object> connectionToFind)
        {
            try
            {
                Lock.EnterReadLock();
                foreach (var c in Containers)
                {
                    foreach (var t in c.Transports)
                    {
                        foreach (var connection in ((NamedPipeServer<object>) t).Connections)
                        {
                            if (connection == connectionToFind)
                            {
                                return c;
                            }
                        }
                    }
                }
            }
            finally
            {
                Lock.ExitReadLock();
            }

            return null;
        }

        private void OnConsumerDisconnected(NamedPipeConnection<object, object> connection)
        {
            Environment.Log.Info($"OnConsumerDisconnected - {connection.Name} has disconnected.");
        }

        /// <summary>
        /// Rejects commands whose claimed process id differs from the pipe client's. A valid
        /// command goes to the handler of the container owning the connection. A message from a
        /// connection no longer tracked, or arriving after Stop(), is silently dropped.
        /// </summary>
        private void OnConsumerMessage(NamedPipeConnection<object, object> connection, object message)
        {
            if (!IsCommandValid((Command)message, connection.Handle))
            {
                Environment.Log.Error($"OnConsumerMessage - Invalid command detected with handle: {connection.Handle} for message: {message}");
                return;
            }

            ContainerData container = null;
            try
            {
                Lock.EnterReadLock();
                container = Containers?.FirstOrDefault(x => x.Transports.Any(t => ((NamedPipeServer<object>) t).Connections.Any(c => c == connection)));
            }
            finally
            {
                Lock.ExitReadLock();
            }

            container?.Handler.Invoke(message as Command);
        }

        /// <summary>
        /// Mirrors the consumer's check, but compares against the client process on the other end
        /// of the pipe.
        /// </summary>
        private bool IsCommandValid(Command command, SafeHandle handle)
        {
            return command.ProcessIdentifier == NamedPipeUtility.GetClientProcessIdentifier(handle);
        }

        /// <summary>
        /// A fresh PipeSecurity is built for each pipe, so OnConfigureSecurity runs once per pipe
        /// created.
        /// </summary>
        private PipeSecurity GetPipeSecurity()
        {
            var security = new PipeSecurity();
            OnConfigureSecurity(security);
            return security;
        }
    }
}

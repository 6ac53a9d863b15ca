/*
 * Runs a supervisor-side command bus producer and a consumer inside this one test process, so that
 * each side of the pipe can be checked directly. The first two tests give a ContainerData this
 * process as its only process, so the producer hosts a named pipe for this pid. One of them
 * connects a consumer to that pipe and sends StopEnvironment. The other checks that the
 * parameterless Stop removes every pipe. The last two tests check handler lookup through an
 * intermediate command type, and the framing and type checks of PipeStreamReader over an anonymous
 * pipe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Backend.Tests.Infrastructure;
using Dns.Services.Handlers;
using Infrastructure.Messages.Commands;
using Infrastructure.Services.CommandBus;
using Infrastructure.Services.Entities;
using Infrastructure.Services.Handlers;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Transports.Pipes;
using Infrastructure.Services.Transports.Pipes.IO;
using Supervisor.Services.Environment;
using Xunit;

namespace Backend.Tests.Hosting
{
    /// <summary>
    /// xUnit never runs tests of the same collection in parallel, and SupervisorTests shares this
    /// collection, so these tests never overlap with the supervisor processes started there.
    /// </summary>
    [Collection("Environments")]
    public class CommandBusTests
    {
        class ConsumerEnvironment : TestEnvironment
        {
            /// <summary>
            /// Set from OnStopping, so the test can block until the stop command has actually
            /// reached this environment.
            /// </summary>
            public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim();

            public ConsumerEnvironment() : base("Evrania.CommandBusUnderTest")
            {
                // The environment being stopped lives in the test process itself, so process
                // shutdown is turned off for it.
                Options.DisableProcessShutdown = true;
            }

            protected override void OnStopping() => Stopped.Set();
        }

        [Fact]
        public void The_supervisor_bus_delivers_a_stop_command_over_the_pipe_of_the_container_process()
        {
            // This process is both the container process the supervisor tracks and its consumer.
            var supervisor = new TestEnvironment("Evrania.SupervisorUnderTest");
            var producer = new SupervisorCommandBus(supervisor);
            // The endpoint given here must equal the one the consumer gets below, because the pipe
            // name is built from the endpoint and the pid, as the assertion after Start checks.
            var container = new ContainerData("Container.Runtime", false, "Evrania.Scripting", false, false, false, null, null, supervisor.Log, null);
            // Listing this process as the container's process makes the producer create a pipe for
            // this pid, and the consumer in this same process can then connect to it.
            container.SetProcesses(new List<int> { Process.GetCurrentProcess().Id });
            producer.Start(container, 0);

            var environment = new ConsumerEnvironment();
            var builder = new ContainerBuilder();
            builder.RegisterInstance<IDefineEnvironment>(environment);
            builder.RegisterType<DnsCommandHandler>().As<IHandleCommand>();
            // The test expects the DnsCommandHandler registered here to act on StopEnvironment,
            // because that is what leads to OnStopping setting Stopped.
            environment.Registry = builder.Build();
            var consumer = new CommandBusConsumerBase(environment, "Evrania.Scripting", Process.GetCurrentProcess().ProcessName);
            consumer.Start();
            try
            {
                var server = (NamedPipeServer<object>)container.Transports.Single();
                Assert.Equal("Evrania.Scripting" + Process.GetCurrentProcess().Id, server.Name);
                // Waiting for a connection first keeps the send from racing the consumer's
                // connect.
                Assert.True(Wait.Until(() => server.Connections.Any()), "the consumer did not connect");

                producer.Send("Evrania.Scripting", new StopEnvironment());

                Assert.True(environment.Stopped.Wait(10000), "the stop command was not handled");
            }
            finally
            {
                consumer.Stop();
                producer.Stop(container, 0);
            }
            // Stop for this container and index must also remove its pipe server from the
            // container's transports.
            Assert.Empty(container.Transports);
        }

        [Fact]
        public void Stopping_the_whole_producer_stops_the_pipes_of_every_container()
        {
            var supervisor = new TestEnvironment("Evrania.SupervisorUnderTest");
            var producer = new SupervisorCommandBus(supervisor);
            var container = new ContainerData("Container.Runtime", false, "Evrania.Network", false, false, false, null, null, supervisor.Log, null);
            container.SetProcesses(new List<int> { Process.GetCurrentProcess().Id });
            producer.Start(container, 0);
            // On Unix, .NET named pipes are sockets in the temp folder prefixed CoreFxPipe_; with
            // pid 4321 the path ends in CoreFxPipe_Evrania.Network4321.
            var pipe = Path.Combine(Path.GetTempPath(), "CoreFxPipe_Evrania.Network" + Process.GetCurrentProcess().Id);
            Assert.True(Wait.Until(() => File.Exists(pipe)), "the pipe was not created");

            // Stop without arguments has to cover every started container; the test checks this
            // both through the transports list and through the socket file disappearing.
            producer.Stop();

            Assert.Empty(container.Transports);
            Assert.True(Wait.Until(() => !File.Exists(pipe)), "the pipe is still open");
        }

        /// <summary>
        /// RestartDevice sits two levels below Command, and DeviceHandler declares only
        /// RestartDevice, so a successful Invoke shows that lookup goes by the concrete message
        /// type.
        /// </summary>
        [Serializable]
        public class DeviceCommand : Command
        {
        }

        [Serializable]
        public class RestartDevice : DeviceCommand
        {
        }

        class DeviceHandler : CommandHandlerBase, IHandleCommands<RestartDevice>
        {
            /// <summary>
            /// Counts calls, so the test can tell that exactly one dispatch happened.
            /// </summary>
            public int Handled;

            public DeviceHandler(IDefineEnvironment environment) : base(environment)
            {
            }

            public Task Handle(RestartDevice message, ICommandHandlerContext context)
            {
                Handled++;
                return Task.CompletedTask;
            }
        }

        [Fact]
        public void A_handler_is_found_for_a_command_derived_through_another_command()
        {
            var handler = new DeviceHandler(new TestEnvironment("Evrania.HandlerUnderTest"));

            Assert.True(handler.Invoke(new RestartDevice()));
            Assert.Equal(1, handler.Handled);
        }

        [Serializable]
        public class NotACommand
        {
            public string Text = "plain";
        }

        [Fact]
        public void The_pipe_reader_takes_a_command_sent_in_pieces_and_refuses_any_other_type()
        {
            using (var server = new AnonymousPipeServerStream(PipeDirection.Out))
            using (var client = new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle))
            {
                var reader = new PipeStreamReader<object>(client);
                var formatter = new BinaryFormatter();

                var command = new MemoryStream();
                formatter.Serialize(command, new StopEnvironment { ProcessIdentifier = 42 });
                var bytes = command.ToArray();
                // ReadObject blocks until a whole frame arrives, so it runs on another task while
                // this thread writes.
                var read = Task.Run(() => reader.ReadObject());
                // Each frame starts with a 4-byte big-endian length; a 300-byte payload is
                // prefixed with 00 00 01 2C.
                server.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(bytes.Length)), 0, 4);
                // Sending only 10 bytes, pausing, then sending the rest proves the reader keeps
                // reading up to the announced length instead of deserializing a partial buffer.
                server.Write(bytes, 0, 10);
                server.Flush();
                Thread.Sleep(300);
                server.Write(bytes, 10, bytes.Length - 10);
                server.Flush();
                Assert.Equal(42, ((StopEnvironment)read.Result).ProcessIdentifier);

                var other = new MemoryStream();
                formatter.Serialize(other, new NotACommand());
                bytes = other.ToArray();
                server.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(bytes.Length)), 0, 4);
                server.Write(bytes, 0, bytes.Length);
                server.Flush();
                // The frame is well formed, but its object is not a command, so the reader must
                // refuse it with SerializationException.
                Assert.Throws<SerializationException>(() => reader.ReadObject());
            }
        }
    }
}

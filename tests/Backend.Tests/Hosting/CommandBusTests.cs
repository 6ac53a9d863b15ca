using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autofac;
using Backend.Tests.Infrastructure;
using Dns.Services.Handlers;
using Infrastructure.Messages.Commands;
using Infrastructure.Services.CommandBus;
using Infrastructure.Services.Entities;
using Infrastructure.Services.Interfaces;
using Infrastructure.Services.Transports.Pipes;
using Supervisor.Services.Environment;
using Xunit;

namespace Backend.Tests.Hosting
{
    [Collection("Environments")]
    public class CommandBusTests
    {
        class ConsumerEnvironment : TestEnvironment
        {
            public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim();

            public ConsumerEnvironment() : base("Evrania.CommandBusUnderTest")
            {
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
            var container = new ContainerData("Container.Runtime", false, "Evrania.Scripting", false, false, false, null, null, supervisor.Log, null);
            container.SetProcesses(new List<int> { Process.GetCurrentProcess().Id });
            producer.Start(container, 0);

            var environment = new ConsumerEnvironment();
            var builder = new ContainerBuilder();
            builder.RegisterInstance<IDefineEnvironment>(environment);
            builder.RegisterType<DnsCommandHandler>().As<IHandleCommand>();
            environment.Registry = builder.Build();
            var consumer = new CommandBusConsumerBase(environment, "Evrania.Scripting", Process.GetCurrentProcess().ProcessName);
            consumer.Start();
            try
            {
                var server = (NamedPipeServer<object>)container.Transports.Single();
                Assert.Equal("Evrania.Scripting" + Process.GetCurrentProcess().Id, server.Name);
                Assert.True(Wait.Until(() => server.Connections.Any()), "the consumer did not connect");

                producer.Send("Evrania.Scripting", new StopEnvironment());

                Assert.True(environment.Stopped.Wait(10000), "the stop command was not handled");
            }
            finally
            {
                consumer.Stop();
                producer.Stop(container, 0);
            }
            Assert.Empty(container.Transports);
        }
    }
}

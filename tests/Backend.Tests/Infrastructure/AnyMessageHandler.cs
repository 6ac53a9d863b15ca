/*
 * Records each message an endpoint handles in one static queue shared by every environment in the
 * test process, tagged with the receiving endpoint's name, a contract type and the originating
 * endpoint header. Tests then query the queue with Has and Last rather than holding a handler
 * instance.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Infrastructure.Services.Interfaces;
using NServiceBus;

namespace Backend.Tests.Infrastructure
{
    /// <summary>Records every message a test environment receives, with the endpoint it arrived at.</summary>
    public class AnyMessageHandler : IHandleMessages<object>
    {
        /// <summary>
        /// Static, so records from all environments and earlier tests stay here; queries filter by
        /// endpoint and type.
        /// </summary>
        public static readonly ConcurrentQueue<(string Endpoint, Type Type, object Message, string Sender)> Received = new ConcurrentQueue<(string, Type, object, string)>();

        private readonly IDefineEnvironment environment;

        public AnyMessageHandler(IDefineEnvironment environment)
        {
            this.environment = environment;
        }

        public Task Handle(object message, IMessageHandlerContext context)
        {
            // Prefers the first interface in a ".Messages." namespace, so a message sent as an
            // interface is filed under that interface rather than its runtime class; otherwise the
            // runtime class is used.
            var type = message.GetType().GetInterfaces().FirstOrDefault(i => i.Namespace != null && i.Namespace.Contains(".Messages.")) ?? message.GetType();
            // When the header is absent, TryGetValue leaves sender null and the message is still
            // recorded.
            context.MessageHeaders.TryGetValue(Headers.OriginatingEndpoint, out var sender);
            Received.Enqueue((environment.EndpointName, type, message, sender));
            return Task.CompletedTask;
        }

        public static bool Has(string endpoint, Type type) => Received.Any(r => r.Endpoint == endpoint && r.Type == type);

        /// <summary>
        /// When nothing matches, LastOrDefault yields a default tuple, so this returns null instead
        /// of throwing.
        /// </summary>
        public static object Last(string endpoint, Type type) => Received.LastOrDefault(r => r.Endpoint == endpoint && r.Type == type).Message;

        public static T Last<T>(string endpoint) => (T)Last(endpoint, typeof(T));
    }
}

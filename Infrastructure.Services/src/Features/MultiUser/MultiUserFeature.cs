/*
 * Registers one routing-stage behavior that writes an identity value into a header on each
 * outgoing message. That value comes from ProcessExtensionsStatics.GetSecurityIdentifier for the
 * current Windows account. When a message has a unicast route to the shared frontend endpoint, the
 * behavior swaps that route for one unicast route per session returned by GetSessions. The
 * identity is read once in Setup, but sessions are read again for each such message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Infrastructure.Services.Extensions.Process;
using NServiceBus.Features;
using NServiceBus.Pipeline;
using NServiceBus.Routing;

namespace Infrastructure.Services.Features.MultiUser
{
    /// <summary>
    /// Stamps the sending user's identity on every outgoing message (header
    /// "Evrania.Services.UserIdent"), and delivers a message sent to the shared "Evrania.Frontend"
    /// to the frontend of each user logged on ("Evrania.Frontend-&lt;user&gt;").
    /// </summary>
    public class MultiUserFeature : Feature
    {
        public const string UserIdentHeader = "Evrania.Services.UserIdent";
        public const string FrontendEndpoint = "Evrania.Frontend";

        protected override void Setup(FeatureConfigurationContext context)
        {
            // This is evaluated once when the feature is set up, so every message from this
            // endpoint carries the same value.
            var userIdent = ProcessExtensionsStatics.GetSecurityIdentifier(System.Security.Principal.WindowsIdentity.GetCurrent().Name);
            context.Pipeline.Register(new MultiUserBehavior(userIdent), "Stamps the user identity and routes to the frontend of each user.");
        }

        private class MultiUserBehavior : Behavior<IRoutingContext>
        {
            private readonly string userIdent;

            public MultiUserBehavior(string userIdent)
            {
                this.userIdent = userIdent;
            }

            public override Task Invoke(IRoutingContext context, Func<Task> next)
            {
                // The header is set on every message, whether or not it goes to the frontend, and
                // any existing value under that name is overwritten.
                context.Message.Headers[UserIdentHeader] = userIdent;

                if (context.RoutingStrategies.Any(IsSharedFrontend))
                {
                    // For example, sessions of two users give two routes, each "Evrania.Frontend-"
                    // plus that user's sanitized domain-qualified name. With no sessions, the
                    // shared route is removed and nothing replaces it.
                    var frontends = ProcessExtensionsStatics.GetSessions()
                        .Select(s => (RoutingStrategy)new UnicastRoutingStrategy(FrontendEndpoint + "-" + s.DomainQualifiedUsername.SanitizeUserName()));
                    // Routes to other endpoints are kept in their order, and the per-user routes
                    // are appended after them.
                    context.RoutingStrategies = context.RoutingStrategies.Where(s => !IsSharedFrontend(s)).Concat(frontends).ToList();
                }

                return next();
            }

            private static bool IsSharedFrontend(RoutingStrategy strategy)
            {
                // The strategy is applied to an empty header dictionary only to read its address
                // tag. The destination must equal the shared name exactly, with case-sensitive
                // ordinal comparison.
                return strategy is UnicastRoutingStrategy && (strategy.Apply(new Dictionary<string, string>()) as UnicastAddressTag)?.Destination == FrontendEndpoint;
            }
        }
    }
}

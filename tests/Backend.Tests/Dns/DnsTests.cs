/*
 * These tests drive the DNS container under test by forwarding the Api's messages to it and
 * calling the relay's DoPoll directly instead of waiting for its timer. Results are read from
 * relay.Data and from the profiles the diagnostics container holds for the test endpoint. The
 * tests cover the certificate request and the Api's updates, turning protection off and on, logs
 * returned as profiles, and the offline check. Because they share one relay and one poll count,
 * they rely on the orderer keeping declaration order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Api.Messages.Events;
using Autofac;
using Backend.Tests.ApiServices;
using Backend.Tests.Infrastructure;
using Diagnostics.Services.Entities;
using Dns.Messages.Actions;
using Dns.Services.Interfaces;
using NServiceBus;
using Xunit;
using DnsProtection = Dns.Services.Entities.ProtectionStates;

namespace Backend.Tests.DnsServices
{
    // The proxy stand-in asks for a certificate once, at the fourth poll of this process, so the
    // certificate test runs first.
    [Collection("Api")]
    [TestCaseOrderer("Backend.Tests.Infrastructure.DeclarationOrderer", "Backend.Tests")]
    public class DnsTests
    {
        private const string Endpoint = "Evrania.DnsUnderTest";
        private readonly ApiFixture fixture;
        /// <summary>
        /// The relay comes from the fixture's DNS registry; both its Data and its poll loop are
        /// reached through it.
        /// </summary>
        private readonly IProvideRelay relay;

        public DnsTests(ApiFixture fixture)
        {
            this.fixture = fixture;
            relay = fixture.Dns.Registry.Resolve<IProvideRelay>();
        }

        private IMessageSession Api => fixture.Receivers["Evrania.Asker"].MessageBus;

        /// <summary>What the Api sent the Dns endpoint, sent again to the Dns container under test.</summary>
        private void Forward<T>() where T : class
        {
            // The wait makes sure Last has a message to return before the copy is sent to
            // Endpoint.
            Assert.True(Wait.Until(() => AnyMessageHandler.Has("Evrania.Dns", typeof(T))), $"the Api sent no {typeof(T).Name}");
            var options = new SendOptions();
            options.SetDestination(Endpoint);
            Api.Send(AnyMessageHandler.Last("Evrania.Dns", typeof(T)), options).Wait();
        }

        /// <summary>The poll task's work: state, actions (every 4th), properties (every 11th) and logs.</summary>
        private void Poll(int times = 11)
        {
            // The default of 11 makes one call reach every cadence listed above at least once.
            for (var i = 0; i < times; i++)
                relay.DoPoll().Wait();
        }

        private object Profile(string name)
        {
            // Profiles are looked up first by endpoint and then by name; a miss at either level
            // yields null.
            var profiles = fixture.Diagnostics.Registry.Resolve<DiagnosticsData>().Profiles;
            return profiles.TryGetValue(Endpoint, out var values) && values.TryGetValue(name, out var profile) ? profile.Value : null;
        }

        [Fact]
        public void The_proxy_asks_for_a_certificate_and_takes_in_the_api_s_updates()
        {
            // Without a certificate the proxy's renew action asks the Api for one.
            var before = AnyMessageHandler.Received.Count;
            // Four polls reach the first action run. The Api's CertificateUpdated, recorded on its
            // own DNS endpoint, shows the request got there.
            Poll(4);
            Assert.True(Wait.Until(() => AnyMessageHandler.Received.Skip(before).Any(r => r.Endpoint == "Evrania.Dns" && r.Message is CertificateUpdated)), "the renew action did not reach the Api");

            Forward<SettingsUpdated>();
            Forward<CertificateUpdated>();
            Forward<AddressUpdated>();
            Forward<PolicyUpdated>();
            Forward<DiscoveryUpdated>();
            Forward<ContextUpdated>();
            Forward<PrincipalUpdated>();

            // The null-conditional operators let the wait keep polling until each forwarded part
            // has been applied, instead of throwing on values not yet set.
            Assert.True(Wait.Until(() => relay.Data.Address.Addresses?.Count == 2 && relay.Data.Certificate?.Public != null && relay.Data.Principal.Identities?.Count > 0
                && relay.Data.Policy.RegionBypasses?.Contains("127.0.0.1") == true && relay.Data.Policy.DomainBypasses?.Contains("intranet.local") == true), "the updates did not reach the relay");
            Assert.Equal(global::Dns.Services.Entities.DirectIpModeEnum.Monitored, relay.Data.Settings.DirectIpMode);

            // The local override is expected to win over the Monitored mode that came with the
            // settings.
            Api.Send<LocalOverrideSettingsUpdated>(Endpoint, m => m.LocalOverrides = new LocalOverrideSettings(global::Api.Messages.Events.DirectIpModeEnum.Disabled, global::Infrastructure.Services.Entities.DirectIpOverrideEnum.disabled)).Wait();
            Assert.True(Wait.Until(() => relay.Data.Settings.DirectIpMode == global::Dns.Services.Entities.DirectIpModeEnum.Disabled));

            // The proxy reports back what it was given.
            Assert.True(Wait.Until(() =>
            {
                // Eleven polls on every retry ensure a properties run reports the current state.
                Poll();
                // Profile values are objects, so each is compared through its string form with
                // "True".
                return "True".Equals(Profile("Dns.Profile.Certificate.IsValid")?.ToString()) && "True".Equals(Profile("Dns.Profile.Policy.IsValid")?.ToString())
                    && "True".Equals(Profile("Dns.Profile.Context.IsValid")?.ToString()) && "True".Equals(Profile("Dns.Profile.Server.IsAvailable")?.ToString());
            }), "the proxy's properties do not show the updates");
        }

        [Fact]
        public void Protection_is_turned_off_and_on_and_the_change_reported()
        {
            // Addresses are forwarded again so the relay has them before protection is toggled.
            Forward<AddressUpdated>();
            Assert.True(Wait.Until(() => relay.Data.Address.Addresses?.Count == 2));

            Api.Send<ToggleProtection>(Endpoint, m => m.Enabled = false).Wait();
            // One poll per retry lets the state step act on the toggle.
            Assert.True(Wait.Until(() => { Poll(1); return relay.Data.Protection == DnsProtection.Unprotected; }), "protection did not go off");

            // The count is taken after protection went off, so only the report of it coming back
            // can satisfy the last wait.
            var before = AnyMessageHandler.Received.Count;
            Api.Send<ToggleProtection>(Endpoint, m => m.Enabled = true).Wait();
            Assert.True(Wait.Until(() => { Poll(1); return relay.Data.Protection == DnsProtection.Protected; }), "protection did not come back");
            Assert.True(Wait.Until(() => AnyMessageHandler.Received.Skip(before).Any(r => r.Endpoint == ApiFixture.Frontend && r.Message is ProtectionUpdated updated && updated.Protection == global::Dns.Messages.Entities.ProtectionStates.Protected)), "the frontend was not told");
        }

        [Fact]
        public void The_proxy_s_logs_come_back_as_profiles()
        {
            Api.Send<UpdateDiagnosticsLogs>(Endpoint, m => { }).Wait();
            Assert.True(Wait.Until(() => { Poll(1); return Profile("Dns.Profile.Message.protection") != null && Profile("Dns.Profile.Connection.servers") != null; }), "the proxy's logs did not come back");
        }

        [Fact]
        public void The_offline_check_follows_this_machine_s_network()
        {
            fixture.Dns.Registry.Resolve<IProvideConnectivity>().ExecuteOfflineCheckAsync().Wait();
            // Online is computed as any non-loopback interface that is up and has an IPv4 gateway.
            var online = NetworkInterface.GetAllNetworkInterfaces().Any(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && i.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork));
            // The profile's string form must equal "True" or "False" to match the computed value.
            Assert.True(Wait.Until(() => { Poll(); return online.ToString().Equals(Profile("Dns.Profile.Network.IsOnline")?.ToString()); }), "the proxy was not told the network state");
        }
    }
}

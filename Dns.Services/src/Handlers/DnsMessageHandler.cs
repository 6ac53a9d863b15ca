/*
 * Receives configuration and diagnostics messages over NServiceBus and forwards each one to the
 * relay provider. It logs when a message arrives and again after the provider call returns. Each
 * handler runs synchronously and returns an already completed task. Message payloads are mapped
 * into the service's own entity types, with enum values converted by their numeric value. Only the
 * certificate and address handlers return early on missing data. Where the other handlers carry
 * collections, a null one is passed on to the provider as it is.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Api.Messages.Events;
using Dns.Messages.Actions;
using Dns.Services.Entities;
using Dns.Services.Interfaces;
using Infrastructure.Services.Handlers;
using Infrastructure.Services.Interfaces;
using NServiceBus;
using ToggleProtection = Dns.Messages.Actions.ToggleProtection;

namespace Dns.Services.Handlers
{
	// ReSharper disable once UnusedMember.Global
	public class DnsMessageHandler : MessageHandlerBase,
		IHandleMessages<ToggleProtection>,
		IHandleMessages<SettingsUpdated>,
		IHandleMessages<CertificateUpdated>,
		IHandleMessages<AddressUpdated>,
		IHandleMessages<PolicyUpdated>,
		IHandleMessages<DiscoveryUpdated>,
		IHandleMessages<ContextUpdated>,
		IHandleMessages<PrincipalUpdated>,
		IHandleMessages<UpdateDiagnosticsLogs>,
		IHandleMessages<LocalOverrideSettingsUpdated>
	{
		public DnsMessageHandler(IDefineEnvironment environment, IProvideRelay relayProvider) : base(environment)
		{
			RelayProvider = relayProvider;
		}
		/// <summary>
		/// Set once by the constructor. Every handler delegates its work to it.
		/// </summary>
		private IProvideRelay RelayProvider { get; set; }

		public Task Handle(ToggleProtection message, IMessageHandlerContext context)
		{
			// Reads the originating endpoint through the header indexer, so that header must be
			// present on the message.
			Environment.Log.Debug($"Handle.ToggleProtection - Message received with: {message.Enabled} from {context.MessageHeaders["NServiceBus.OriginatingEndpoint"]}.");

			RelayProvider.UpdateProtection(message.Enabled);

			Environment.Log.Debug($"Handle.ToggleProtection - RelayProvider.UpdateProtection({message.Enabled}) returned.");

			// Task.FromResult(0) hands back a completed task, because all the work above has
			// already run.
			return Task.FromResult(0);
		}

		public Task Handle(SettingsUpdated message, IMessageHandlerContext context)
		{
			// EnableUserAuthorisation is logged as the anti-tamper hash validity and is also the
			// first argument to UpdateSettings.
			Environment.Log.Info($"Handle.SettingsUpdated - Message received with {(message.Settings.EnableUserAuthorisation ? "valid" : "invalid")} anti-tamper hash. DirectIP: {message.Settings.DirectIpMode}. AllowInternalIps: {message.Settings.AllowInternalIps}");

			// The message's direct IP mode is cast to Entities.DirectIpModeEnum by number, so both
			// enums must keep the same numbering.
			RelayProvider.UpdateSettings(message.Settings.EnableUserAuthorisation, (Entities.DirectIpModeEnum)message.Settings.DirectIpMode, message.Settings.AllowInternalIps);

			Environment.Log.Debug("Handle.SettingsUpdated - RelayProvider.UpdateSettings returned.");

			return Task.FromResult(0);
		}

		public Task Handle(LocalOverrideSettingsUpdated message, IMessageHandlerContext context)
		{
			Environment.Log.Debug($"Handle.LocalOverrideSettingsUpdated - Message received with DirectIP: {message.LocalOverrides.DirectIpMode}");

			// Calls the overload that takes only the direct IP mode, the one value this message
			// passes on.
			RelayProvider.UpdateSettings((Entities.DirectIpModeEnum)message.LocalOverrides.DirectIpMode);

			Environment.Log.Debug("Handle.LocalOverrideSettingsUpdated - RelayProvider.UpdateSettings returned.");

			return Task.FromResult(0);
		}

		public Task Handle(CertificateUpdated message, IMessageHandlerContext context)
		{
			// Missing parts are logged with length 0 before the check below rejects the message.
			Environment.Log.Debug($"Handle.CertificateUpdated - Message received with public certificate length: {message.CertInfo.Public?.Length ?? 0}, intermediate certificates length: {message.CertInfo.Intermediates?.Length ?? 0}, private key length: {message.CertInfo.PrivateKey?.Length ?? 0}, number of authorities: {message.CertInfo.Authority?.Count ?? 0}.");

			// All four parts are required. If any is null, the provider is not called and the
			// handler still completes normally.
			if (message.CertInfo.Public == null || message.CertInfo.Intermediates == null || message.CertInfo.PrivateKey == null || message.CertInfo.Authority == null)
			{
				return Task.FromResult(0);
			}

			RelayProvider.UpdateCertificate(message.CertInfo.Public, message.CertInfo.Intermediates, message.CertInfo.PrivateKey, message.CertInfo.Authority);

			Environment.Log.Debug("Handle.CertificateUpdated - RelayProvider.UpdateCertificate returned.");

			return Task.FromResult(0);
		}

		public Task Handle(AddressUpdated message, IMessageHandlerContext context)
		{
			Environment.Log.Debug($"Handle.AddressUpdated - Message received with {message.Address?.Addresses?.Count ?? 0} addresses.");

			// A null address block or list forwards nothing. An empty list still reaches the
			// provider as an empty list.
			if (message.Address?.Addresses == null)
			{
				return Task.FromResult(0);
			}

			foreach (var ad in message.Address.Addresses)
			{
				Environment.Log.Debug($"Handle.AddressUpdated - Message received with dns server: {ad.Ip} ({ad.Host}) [{ad.Priority}]).");
			}

			// Copies each entry's host, IP and priority into a new AddressData, producing a fresh
			// list for the provider.
			RelayProvider.UpdateAddresses(message.Address.Addresses.Select(a => new Entities.AddressData { Host = a.Host, Ip = a.Ip, Priority = a.Priority }).ToList());

			Environment.Log.Debug($"Handle.AddressUpdated - RelayProvider.UpdateAddresses({message.Address?.Addresses?.Count}) returned.");

			return Task.FromResult(0);
		}

		public Task Handle(PolicyUpdated message, IMessageHandlerContext context)
		{
			Environment.Log.Debug($"Handle.PolicyUpdated - Message received with {message.Policy?.DomainBypasses?.Count ?? 0} hosts and {message.Policy?.IpBypasses?.Count ?? 0} ips.");

			// The two lists are logged only when present. Either may be null when it is handed to
			// UpdateBypasses along with EvraniaIps.
			if (message.Policy.DomainBypasses != null)
			{
				foreach (var d in message.Policy.DomainBypasses)
				{
					Environment.Log.Debug("Handle.PolicyUpdated - Message received with host: " + d + ".");
				}
			}

			if (message.Policy.IpBypasses != null)
			{
				foreach (var d in message.Policy.IpBypasses)
				{
					Environment.Log.Debug("Handle.PolicyUpdated - Message received with ip: " + d + ".");
				}
			}

			RelayProvider.UpdateBypasses(message.Policy.DomainBypasses, message.Policy.IpBypasses, message.Policy.EvraniaIps);

			// The count is the lifted sum of both lists. With 3 hosts and a null IP list it is
			// null and logs as an empty pair of parentheses.
			Environment.Log.Debug($"Handle.PolicyUpdated - RelayProvider.UpdateBypasses({message.Policy?.DomainBypasses?.Count + message.Policy?.IpBypasses?.Count}) returned.");

			return Task.FromResult(0);
		}

		public Task Handle(DiscoveryUpdated message, IMessageHandlerContext context)
		{
			Environment.Log.Debug($"Handle.DiscoveryUpdated - Message received with {message.Discovery?.Regions?.Count ?? 0} regions.");

			if (message.Discovery.Regions != null)
			{
				foreach (var r in message.Discovery.Regions)
				{
					Environment.Log.Debug("Handle.DiscoveryUpdated - Message received with region: " + r + ".");
				}
			}

			// Regions is passed through as received, including when it is null.
			RelayProvider.UpdateRegionBypasses(message.Discovery.Regions);

			Environment.Log.Debug($"Handle.DiscoveryUpdated - RelayProvider.UpdateRegionBypasses({message.Discovery?.Regions?.Count}) returned.");

			return Task.FromResult(0);
		}

		public Task Handle(ContextUpdated message, IMessageHandlerContext context)
		{
			// Customer must be non-null because IsValid is read directly. That flag alone is
			// forwarded.
			Environment.Log.Debug("Handle.ContextUpdated - Message received with: " + (message.Customer.IsValid ? "valid" : "invalid") + " customer token.");

			RelayProvider.UpdateContext(message.Customer.IsValid);

			Environment.Log.Debug($"Handle.ContextUpdated - RelayProvider.UpdateContext({message.Customer.IsValid}) returned.");

			return Task.FromResult(0);
		}

		public Task Handle(PrincipalUpdated message, IMessageHandlerContext context)
		{
			Environment.Log.Debug($"Handle.PrincipalUpdated - Message received with: {message.Principal?.Identities?.Count ?? 0} identities.");

			if (message.Principal?.Identities != null)
			{
				foreach (var i in message.Principal.Identities)
				{
					// Null user names and addresses print as N/A only in the log. The values sent
					// onward are unchanged.
					Environment.Log.Info($"Handle.PrincipalUpdated - Message received with identity: T:{i.Type}|S:{i.State}|U:{i.LocalUserName ?? "N/A"}|L:{i.LocalEmailAddress ?? "N/A"}|R:{i.RemoteEmailAddress ?? "N/A"}|P:{i.ProtectionState}.");
				}
			}

			if (message.Principal?.Dispositions != null)
			{
				foreach (var d in message.Principal.Dispositions)
				{
					Environment.Log.Info($"Handle.PrincipalUpdated - Message received with disposition: T:{d.Type}|N:{d.Name}|C:{d.Count}");
				}
			}

			// Each disposition becomes a DispositionInfo of name, state cast from Type, and count,
			// so name N with type 2 and count 5 becomes (N, (DispositionStates)2, 5). Identity
			// enums are cast the same way, and IsMainIdentity takes IsMainDisposition. A missing
			// list becomes null rather than empty.
			RelayProvider.UpdatePrincipal(message.Principal.Dispositions?.Select(d=>new DispositionInfo(d.Name, (DispositionStates)d.Type, d.Count)).ToList(), message.Principal.Identities?.Select(i=>new Entities.IdentityData{Type = (Entities.IdentityTypes)i.Type, State = (Entities.IdentityStates)i.State, SecurityIdentifier = i.SecurityIdentifier, SessionIdentifier = i.SessionIdentifier, LocalUserName =  i.LocalUserName, LocalEmailAddress = i.LocalEmailAddress, RemoteEmailAddress = i.RemoteEmailAddress, IsMainIdentity = i.IsMainDisposition, ProtectionState = (Entities.ProtectionStates)i.ProtectionState}).ToList());
			
			Environment.Log.Debug($"Handle.PrincipalUpdated - RelayProvider.UpdatePrincipal({message.Principal?.Identities?.Count ?? 0}) returned.");

			return Task.FromResult(0);
		}

		public Task Handle(UpdateDiagnosticsLogs message, IMessageHandlerContext context)
		{
            Environment.Log.Debug("Handle.UpdateDiagnosticsLogs - Message received.");

            // The message carries no data. Receiving it is the whole signal to refresh the
            // diagnostics logs.
            RelayProvider.UpdateDiagnosticsLogs();
			
			return Task.FromResult(0);
		}
	}
}

/*
 * Connects a native DNS proxy to the service by keeping one RelayData state object, pushing its
 * parts to the proxy and reporting changes to diagnostics and over the message bus. Initialise
 * must run first: it loads that state from the cache or builds a default one, trims old dump files
 * and creates the proxy. Start then pushes the port, bypass address, servers, certificate, direct
 * IP settings, user contexts and bypass lists. Most Update methods change the state through
 * UpdateData, which writes it back to the cache, and then pass the change to the proxy. DoPoll is
 * meant to be called repeatedly and drives state, action, property and log polling.
 */
using Dns.Messages.Actions;
using Dns.Services.Entities;
using Dns.Services.Extensions;
using Dns.Services.Frameworks;
using Infrastructure.Services.Extensions.Process;
using Infrastructure.Services.Frameworks;
using Infrastructure.Services.Interfaces;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dns.Services.Interfaces;
using NServiceBus;
using NServiceBus.Logging;
using System;
using System.IO;
using Api.Messages.Actions;
using static Dns.Services.Frameworks.ProxyInteraction;
using Constants = Infrastructure.Services.Frameworks.Constants;

namespace Dns.Services.Providers {
	public class RelayProvider : IProvideRelay {
		/// <summary>
		/// Evaluated once, when the type is first used. On a server that is not multi-user,
		/// UpdatePrincipal puts the main identity first and the proxy is told to use it.
		/// </summary>
		private static readonly bool IsMultiUserServer = ProcessExtensionsStatics.IsMultiUserServer();

		/// <summary>
		/// Counts DoPoll calls since actions were last polled. It is reset to 0 when it reaches 4.
		/// </summary>
		private int ActionPollHits = 0;
		/// <summary>
		/// Counts DoPoll calls since properties were last polled. It is reset to 0 when it reaches
		/// 11.
		/// </summary>
		private int PropertiesPollHits = 0;
		/// <summary>
		/// Maps property names reported by the proxy to diagnostics profile keys. ProfileProperties
		/// ignores any property whose name is not a key here. Only "ServerAvailable" also changes
		/// Data.
		/// </summary>
		private Dictionary<string, string> ProfilesMap { get; } = new Dictionary<string, string>() {
			{ "EnableSwitch", "Dns.Profile.IsEnabled" },
			{ "HaveCertificate", "Dns.Profile.Certificate.IsValid" },
			{ "HavePolicy", "Dns.Profile.Policy.IsValid" },
			{ "AntiTamperPasswordValid", "Dns.Profile.Authorisation.IsValid" },
			{ "CustomerTokenValid", "Dns.Profile.Context.IsValid" },
			{ "NotInCaptiveNetwork", "Dns.Profile.Network.IsNotCaptive" },
			{ "NetworkOnline", "Dns.Profile.Network.IsOnline" },
			{ "ServerAvailable", "Dns.Profile.Server.IsAvailable" },
			{ "DriverLoaded", "Dns.Profile.Driver.IsLoaded" }
		};

		/// <summary>
		/// The whole relay state. Every UpdateData call stores it in the cache under "RelayData",
		/// and Initialise reads it back from there.
		/// </summary>
		public RelayData Data { get; set; }
		private IDefineEnvironment Environment { get; set; }
		private ProxyInteraction Proxy { get; set; }

		public RelayProvider(IDefineEnvironment environment) {
			Environment = environment;
		}

		///////////////////////////////////////////////////////////////////////////////////////////

		public void Initialise() {
			// Reads the state saved by UpdateData, so settings, certificate, addresses and
			// principal survive a restart.
			Data = Environment.Cache.Get<RelayData>("RelayData");
			if (Data != null) {
				Environment.Log.Info("Initialise CACHE");
				// A cached state may hold no principal. A new one is made so that Start,
				// UpdatePrincipal and the publish methods can read Data.Principal without a null
				// check.
				if (Data.Principal == null) { Data.Principal = new PrincipalInfo(); }
			} else {
				// A fresh state starts as Initializing, not Disabled. The UpdateProtection call at
				// the end of Initialise therefore enables protection.
				Data = new RelayData {
					Principal = new PrincipalInfo(),
					Address = new AddressInfo(),
					Policy = new PolicyInfo(),
					Settings = new SettingsInfo(false, DirectIpModeEnum.Disabled, true),
					Protection = ProtectionStates.Initializing,
					DnsServerAvailable = false
				};
			}

			const string dumpPrefix = "Evrania.Dns-";
			const string dumpSuffixFormat = "yyyy.MM.dd-HH.mm.ss";
			const string dumpFileExtension = ".dmp";

			DateTime currentTime = DateTime.UtcNow;
			// CreateDirectory is a no-op when the folder exists and returns its info, so the dump
			// path is valid even on first run. For example, a start at 14:03:09 UTC on 2 March
			// 2024 gives "Evrania.Dns-2024.03.02-14.03.09.dmp".
			string dumpPath = Path.Combine(Directory.CreateDirectory(Constants.DumpsDirectory).FullName, $"{dumpPrefix}{currentTime.ToString(dumpSuffixFormat)}{dumpFileExtension}");
			ProxyNatives.SetDumpFileName(dumpPath);

			// Used to cut the prefix off each file name, leaving only the timestamp that
			// ParseExact reads.
			int prefixLength = dumpPrefix.Length;
			// Selects only files with the dump prefix and extension and sorts them by the parsed
			// timestamp, oldest first. A matching name whose timestamp does not fit the format
			// makes ParseExact throw out of Initialise.
			string[] dumpFiles = Directory.GetFiles(Constants.DumpsDirectory)
				.Where(f => Path.GetFileName(f).StartsWith(dumpPrefix) && Path.GetExtension(f) == dumpFileExtension)
				.OrderBy(f => DateTime.ParseExact(Path.GetFileNameWithoutExtension(f).Substring(prefixLength), dumpSuffixFormat, CultureInfo.InvariantCulture))
				.ToArray();

			// Deletes every sorted dump except the first and the last. For example, with five
			// files the indexes 1 to 3 are deleted and 0 and 4 are kept. With two files or fewer,
			// nothing is deleted.
			for (uint i = 1; i < dumpFiles.Length - 1; i++) {
				try {
					File.Delete(dumpFiles[i]);
				} catch {} // we don't fail if we cannot delete these we'll just try again on the next restart
			}

			// The proxy must exist before UpdateProtection runs and before any other method here
			// is called. A cached state of Disabled keeps protection off; any other state turns it
			// on.
			Proxy = new ProxyInteraction();
			bool isProxyDisabled = (Data.Protection == ProtectionStates.Disabled);
			UpdateProtection(!isProxyDisabled);
		}

		public async void Start() {
			// The system DNS addresses are read first, because ChooseSystemAddress below uses them
			// for the default bypass IP.
			Data.Address.SystemAddresses = GetSystemDnsAddresses();

			await Environment.Diagnostics.ProfileAsync("Dns.Profile.Health", ProxyInteraction.StartupSuccessful);

			{
				// The "Dns.Port" setting overrides the default of 443.
				int port = Environment.Settings.Get("Dns.Port", 443);
				await Environment.Diagnostics.ProfileAsync("Dns.Profile.Port", port);
				Proxy.SetPort(port);
			}

			{
				string bypassIp = Environment.Settings.Get("Dns.BypassIp", ChooseSystemAddress());
				await Environment.Diagnostics.ProfileAsync("Dns.Profile.Bypass", bypassIp);
				Proxy.SetBypassIp(bypassIp);
			}

			if (Data.Address.Addresses != null) UpdateAddresses(Data.Address.Addresses);

			// The certificate is applied here only when all five parts are present. NotifyUpdates
			// at the end pushes it to the proxy again if any part is set.
			if (Data.Certificate != null
				&& Data.Certificate.Public != null
				&& Data.Certificate.Intermediates != null
				&& Data.Certificate.PrivateKey != null
				&& Data.Certificate.Authority != null) {
				UpdateCertificate(Data.Certificate.Public, Data.Certificate.Intermediates, Data.Certificate.PrivateKey, Data.Certificate.Authority);
				await Environment.Diagnostics.ProfileAsync(new Dictionary<string, dynamic> {
					{ "Dns.Profile.Certificate.Value", Data.Certificate.Public },
					{ "Dns.Profile.Certificate.Authority", Data.Certificate.Authority?.FirstOrDefault() },
					{ "Dns.Profile.Certificate.IsAuthorityValid", Data.Certificate.Authority != null }
				});
			}

			if (Data.Settings != null) {
				// The cast relies on DirectIpModeEnum and the native DirectIpAction sharing
				// numeric values.
				Proxy.SetDirectIpSettings((ProxyNatives.DirectIpAction)Data.Settings.DirectIpMode, Data.Settings.AllowInternalIps);
			}

			// The principal is pushed only when both lists were cached. UpdatePrincipal also
			// publishes the protection state to the bus endpoints.
			if (Data.Principal.Dispositions != null && Data.Principal.Identities != null) {
				UpdatePrincipal(Data.Principal.Dispositions, Data.Principal.Identities);
			}

			// Passing an empty list when there are no cached platform IPs keeps GetIpBypassList to
			// the policy IP bypasses alone.
			Proxy.SetBypassLists(GetDomainBypasslist(), GetIpBypassList(Data?.Policy?.EvraniaIps ?? new List<string>()));
			// Re-sends anti-tamper, certificate and policy signals for whatever the cached state
			// holds, so the proxy matches the restored state.
			NotifyUpdates();
		}

		/// <summary>
		/// Changes all three settings, persists them and pushes the direct IP part to the proxy.
		/// Because the authorisation flag changes too, the proxy is also told about the anti-tamper
		/// password state.
		/// </summary>
		public void UpdateSettings(bool enableUserAuthorisation, DirectIpModeEnum directIpMode, bool allowInternalIps) {
			UpdateData(() => {
				Data.Settings.EnableUserAuthorisation = enableUserAuthorisation;
				Data.Settings.DirectIpMode = directIpMode;
				Data.Settings.AllowInternalIps = allowInternalIps;
			});

			Proxy.SetDirectIpSettings((ProxyNatives.DirectIpAction)directIpMode, allowInternalIps);
			NotifyPolicyUpdate();

			NotifyAntiTamperUpdate();
		}

		/// <summary>
		/// Changes only the direct IP mode. The stored AllowInternalIps value is passed along with
		/// it, and no anti-tamper signal is sent.
		/// </summary>
		public void UpdateSettings(DirectIpModeEnum directIpMode) {
			UpdateData(() => {
				Data.Settings.DirectIpMode = directIpMode;
			});

			bool allowInternalIps = Data.Settings?.AllowInternalIps ?? true;
			Proxy.SetDirectIpSettings((ProxyNatives.DirectIpAction)directIpMode, allowInternalIps);
			NotifyPolicyUpdate();
		}

		/// <summary>
		/// Stores the certificate parts. NotifyCertificateUpdate then hands them to the proxy and
		/// profiles them.
		/// </summary>
		public void UpdateCertificate(string certificate, string intermediate, string privateKey, List<string> authority) {
			UpdateData(() => {
				Data.Certificate = new CertificateInfo {
					Public = certificate,
					Intermediates = intermediate,
					PrivateKey = privateKey,
					Authority = authority
				};
			});

			NotifyCertificateUpdate();
		}

		public void UpdateBypasses(IList<string> domainBypasses, IList<string> ipBypasses, IList<string> evraniaIps) {
			UpdateData(() => {
				// The "Dns.DomainsBypasses" and "Dns.IpBypasses" settings override the lists from
				// policy. EvraniaIps cannot be overridden.
				Data.Policy.DomainBypasses = Environment.Settings.Get("Dns.DomainsBypasses", domainBypasses);
				Data.Policy.IpBypasses = Environment.Settings.Get("Dns.IpBypasses", ipBypasses);
				Data.Policy.EvraniaIps = evraniaIps;
				// Only the stored list is refreshed here; the bypass IP already given to the proxy
				// stays as it is.
				Data.Address.SystemAddresses = GetSystemDnsAddresses(); // During any policy change, get latest IP for system DNS.
			});

			// The domain list is rebuilt from the new policy, the region bypasses and the
			// defaults. The IP list is the policy IPs joined with the given platform IPs.
			Proxy.SetBypassLists(GetDomainBypasslist(), GetIpBypassList(evraniaIps));
			NotifyPolicyUpdate();
		}

		public void UpdateRegionBypasses(IList<string> regions) {
			UpdateData(() => {
				// Each region must parse as an absolute URI, and only its host name is kept. If
				// any entry does not parse, the exception leaves UpdateData before the cache is
				// written, and the stored regions stay unchanged.
				Data.Policy.RegionBypasses = regions.Select(r => new Uri(r).Host).ToList();
			});

			Proxy.SetBypassLists(GetDomainBypasslist(), GetIpBypassList(Data?.Policy?.EvraniaIps ?? new List<string>()));
			NotifyPolicyUpdate();
		}

		public void UpdateAddresses(IList<AddressData> addresses) {
			UpdateData(() => {
				Data.Address.Addresses = addresses;
			});

			// Converts each address into the record the proxy takes. A null list becomes an empty
			// array, so the proxy is sent no servers.
			var serverIps = Data.Address.Addresses?.Select(a => new ServerRecord {
				Hostname = a.Host,
				Ip = a.Ip,
				Priority = a.Priority
			}).ToArray() ?? new ServerRecord[0];
			// Blocks until profiling completes, because this method is synchronous.
			Environment.Diagnostics.ProfileAsync("Dns.Profile.Addresses", serverIps).GetAwaiter().GetResult();

			Proxy.SetServerIps(serverIps);
			NotifyPolicyUpdate();
		}

		/// <summary>
		/// Proxy state and logs are read on every call. Actions are read on every fourth call and
		/// properties on every eleventh. For example, actions are read on calls 4, 8 and 12, and
		/// properties on calls 11 and 22.
		/// </summary>
		public async Task DoPoll() {
			ActionPollHits++;
			PropertiesPollHits++;

			// SetState runs only when PollState returns true, and it then publishes the derived
			// protection state.
			if (Proxy.PollState(out ProxyNatives.ProxyState state, out ProxyNatives.ProxySubState subState, out ProxyNatives.DNSProxyOverrideSwitchState switchState)) {
				await SetState(state, subState, switchState);
			}

			if (ActionPollHits >= 4) { // Poll Actions every 4 hits
				ActionPollHits = 0;
				await Proxy.PollActionsAsync(ExecuteAction);
			}

			if (PropertiesPollHits >= 11 ) { // Poll Properties every 11 hits
				PropertiesPollHits = 0;
				await Proxy.PollPropertiesAsync(ProfileProperties);
			}

			await Proxy.PollLogsAsync(SetLog);
		}

		///////////////////////////////////////////////////////////////////////////////////////////

		public void UpdateProtection(bool enabled) {
			Proxy.SetProtection(enabled);
		}

		public void UpdateContext(bool isCustomerValid) {
			Proxy.CustomerTokenValidityChanged(isCustomerValid);
		}

		/// <summary>
		/// The lists are persisted before they are checked. When their counts differ, they stay in
		/// the cache but nothing is sent to the proxy or the bus.
		/// </summary>
		public async void UpdatePrincipal(IList<DispositionInfo> dispositions, IList<IdentityData> identities) {
			UpdateData(() => {
				Data.Principal.Dispositions = dispositions;
				Data.Principal.Identities = identities;
			});

			if (dispositions.Count != identities.Count) {
				Environment.Log.Error("UpdatePrincipal - Invalid Arguments received!");
				return; // Exit!
			}

			List<UserSessions> userSessions = new List<UserSessions>();

			int indexOfMainIdentity = -1;
			// Both lists are matched by index: disposition i belongs to identity i. The main
			// identity's index is skipped in the loop below so it is not added twice.
			if (!IsMultiUserServer) { // Add MainIdentity first - to ensure the DLL assigns correct AppInfo to the RDP session.
				IdentityData mainIdentity = identities.FirstOrDefault(id => id.IsMainIdentity);
				indexOfMainIdentity = identities.IndexOf(mainIdentity);
				if (mainIdentity != null) {
					DispositionInfo disposition = dispositions[indexOfMainIdentity];
					userSessions.Add(new UserSessions {
						SId = mainIdentity.SecurityIdentifier,
						SessionId = (int)mainIdentity.SessionIdentifier,
						SwitchState = (mainIdentity.ProtectionState == ProtectionStates.Disabled) ? ProxyNatives.DNSProxyOverrideSwitchState.DISABLED : ProxyNatives.DNSProxyOverrideSwitchState.ENABLED,
						ImplicitUser = new ImplicitUser {
							LocalEmail = mainIdentity.LocalEmailAddress,
							LocalUsername = mainIdentity.LocalUserName,
							RemoteEmail = mainIdentity.RemoteEmailAddress,
							State = (mainIdentity.State == IdentityStates.Valid) ? ProxyNatives.UserState.Connected : ProxyNatives.UserState.Disconnected
						},
						ExplicitUser =  new ExplicitUser {
							RemoteEmail = disposition.Name,
							State = (disposition.State == DispositionStates.Explicit) ? ProxyNatives.UserState.Connected : ProxyNatives.UserState.Disconnected
						}
					});
				}
			}

			for (int i = 0; i < identities.Count; i++) {
				if (i == indexOfMainIdentity) continue; // main identity was already added

				IdentityData identity = identities[i];
				DispositionInfo disposition = dispositions[i];
				userSessions.Add(new UserSessions {
					SId = identity.SecurityIdentifier,
					SessionId = (int)identity.SessionIdentifier,
					SwitchState = (identity.ProtectionState == ProtectionStates.Disabled) ? ProxyNatives.DNSProxyOverrideSwitchState.DISABLED : ProxyNatives.DNSProxyOverrideSwitchState.ENABLED,
					ImplicitUser = new ImplicitUser {
						LocalEmail = identity.LocalEmailAddress,
						LocalUsername = identity.LocalUserName,
						RemoteEmail = identity.RemoteEmailAddress,
						State = (identity.State == IdentityStates.Valid) ? ProxyNatives.UserState.Connected : ProxyNatives.UserState.Disconnected
					},
					ExplicitUser =  new ExplicitUser {
						RemoteEmail = disposition.Name,
						State = (disposition.State == DispositionStates.Explicit) ? ProxyNatives.UserState.Connected : ProxyNatives.UserState.Disconnected
					}
				});
			}

			// The second argument is false only when the last disposition is Explicit, and true
			// for an empty list. The third tells the proxy whether this is a server that is not
			// multi-user.
			Proxy.SetUserContexts(userSessions, dispositions.LastOrDefault()?.State != DispositionStates.Explicit, !IsMultiUserServer);
			await Environment.Diagnostics.ProfileAsync("Dns.Profile.Contexts", userSessions);

			// Sent after the proxy has the new contexts, so each per-user endpoint gets the state
			// that matches its identity list.
			await PublishProtectionUpdatedAsync();
		}

		public void UpdateNetworkInfo(bool isCaptive, bool isIpv6) {
			TriggerNetworkChanged(isCaptive ? ProxyNatives.NetworkChanges.InternetConnectionCaptive : ProxyNatives.NetworkChanges.InternetConnectionNonCaptive);
		}

		public void UpdateNetworkStatus(NetworkStates state) {
			// The system addresses are refreshed by TriggerNetworkChanged, which re-applies the
			// bypass address when they changed.
			switch (state) {
				case NetworkStates.GoneOffline:
					TriggerNetworkChanged(ProxyNatives.NetworkChanges.GoneOffline);
					break;
				case NetworkStates.GoneOnline:
					TriggerNetworkChanged(ProxyNatives.NetworkChanges.GoneOnline);
					break;
				case NetworkStates.NetworkChanged:
					TriggerNetworkChanged(ProxyNatives.NetworkChanges.NetworkChanged);
					break;
				default:
					break;
			}
		}

		///////////////////////////////////////////////////////////////////////////////////////////

		private string[] GetDomainBypasslist() {
			// Union drops duplicates before the "*." prefix is added. For example, "msftncsi.com"
			// becomes "*.msftncsi.com", and an entry that already starts with "*." is kept as it
			// is.
			var bypasses = GetDefaultBypasslist();
			if (Data.Policy.RegionBypasses != null) bypasses = bypasses.Union(Data.Policy.RegionBypasses).ToList();
			if (Data.Policy.DomainBypasses != null) bypasses = bypasses.Union(Data.Policy.DomainBypasses).ToList();

			for (int i = 0; i < bypasses.Count(); i++) {
				if (!bypasses[i].StartsWith("*.")) bypasses[i] = "*." + bypasses[i];
			}

			// Profiles both final lists synchronously, even though this method only returns the
			// domain list.
			Environment.Diagnostics.ProfileAsync(new Dictionary<string, dynamic> {
				{ "Dns.Profile.DomainBypassList", bypasses },
				{ "Dns.Profile.IPBypassList", Data.Policy.IpBypasses }
			}).GetAwaiter().GetResult();

			return bypasses.ToArray();
		}

		/// <summary>
		/// Starts from a copy of the policy IP bypasses, so the Union never changes the stored
		/// list. Data.Policy must not be null.
		/// </summary>
		private string[] GetIpBypassList(IList<string> evraniaIps) {
			IList<string> ips = new List<string>();
			if (Data.Policy.IpBypasses != null) ips = Data.Policy.IpBypasses.ToList();
			if (evraniaIps != null && evraniaIps.Any()) ips = ips.Union(evraniaIps).ToList();

			return ips.ToArray();
		}

		/// <summary>
		/// Called by PollLogsAsync for each log line from the proxy. TRACE and DEBUG both go to
		/// debug. FATAL also marks health false. MESSAGE and CONNECTION lines are parsed into
		/// profile entries instead of being logged. Any other level is ignored.
		/// </summary>
		private async Task SetLog(ProxyNatives.LogLevel level, string logLine) {
			string message = $"SetLog - {logLine}";
			switch (level) {
				case ProxyNatives.LogLevel.TRACE:
				case ProxyNatives.LogLevel.DEBUG:
					Environment.Log.Debug(message);
					break;
				case ProxyNatives.LogLevel.INFO:
					Environment.Log.Info(message);
					break;
				case ProxyNatives.LogLevel.WARNING:
					Environment.Log.Warn(message);
					break;
				case ProxyNatives.LogLevel.ERROR:
					Environment.Log.Error(message);
					break;
				case ProxyNatives.LogLevel.FATAL:
					await Environment.Diagnostics.ProfileAsync("Dns.Profile.Health", false);
					Environment.Log.Fatal(message);
					break;
				case ProxyNatives.LogLevel.MESSAGE:
					await Environment.Diagnostics.ProfileAsync(logLine.GetDictionaryFromMessageInfo());
					break;
				case ProxyNatives.LogLevel.CONNECTION:
					await Environment.Diagnostics.ProfileAsync(logLine.GetDictionaryFromConnectionInfo());
					break;
				case ProxyNatives.LogLevel.TRACE_NEGATIVE: // Traces are intrusive logs of things that have failed in the dll
					// A negative trace carries an exception built from the same line, while a
					// positive trace carries none.
					await Environment.Diagnostics.TraceAsync(logLine, new Exception(logLine));
					break;
				case ProxyNatives.LogLevel.TRACE_POSITIVE: // Traces are intrusive logs of things successful in the dll
					await Environment.Diagnostics.TraceAsync(logLine, null);
					break;
			}
		}

		/// <summary>
		/// Called by PollActionsAsync. Only RenewCerts leads to further work: it sends a renewal
		/// request to the API endpoint.
		/// </summary>
		private async Task ExecuteAction(ProxyNatives.DNSActionTypes action) {
			switch (action) {
				case ProxyNatives.DNSActionTypes.Ping:
					Environment.Log.Info("ExecuteAction - Got pinged!");
					break;
				case ProxyNatives.DNSActionTypes.RenewCerts:
					Environment.Log.Info("ExecuteAction - Request to renew Certs!");
					await PublishRenewCertificateAsync();
					break;
				default:
					Environment.Log.Warn($"ExecuteAction - Unknown Action {action}!");
					break;
			}
		}

		private async Task SetState(ProxyNatives.ProxyState state, ProxyNatives.ProxySubState subState, ProxyNatives.DNSProxyOverrideSwitchState switchState) {
			Environment.Log.Info($"SetState - Proxy state: {state} - Proxy substate: {subState} - Switch state:  {switchState}");

			// The checks are ordered by priority. Running and protected wins even when the switch
			// is disabled. For example, RUNNING with a substate other than PROTECTED and the
			// switch ENABLED gives Unprotected.
			if ((state == ProxyNatives.ProxyState.RUNNING) && (subState == ProxyNatives.ProxySubState.PROTECTED)) {
				Data.Protection = ProtectionStates.Protected;
			} else if (switchState == ProxyNatives.DNSProxyOverrideSwitchState.DISABLED) {
				Data.Protection = ProtectionStates.Disabled;
			} else if (state == ProxyNatives.ProxyState.INITIALIZING) {
				Data.Protection = ProtectionStates.Initializing;
			} else {
				Data.Protection = ProtectionStates.Unprotected;
			}

			// The bus can be absent when polling starts, so publishing is skipped then and the
			// next state change publishes again.
			if (Environment.MessageBus != null) await PublishProtectionUpdatedAsync();
		}

		private void TriggerNetworkChanged(ProxyNatives.NetworkChanges change) {
			Environment.Log.Debug($"Handle.NetworkChanged - Got Network Change: {change}.");
			Proxy.NetworkChanged(change);
			Environment.Log.Debug($"Handle.NetworkChanged - Bridge.NetworkChanged returned.");

			List<string> systemAddresses = GetSystemDnsAddresses();
			if (ChooseSystemAddress() != ChooseSystemAddress(systemAddresses)) {
				Environment.Log.Debug($"Handle.NetworkChanged - Update Bypass Address!");
				UpdateData(() => {
					Data.Address.SystemAddresses = systemAddresses;
				});
				// This runs after UpdateData, so ChooseSystemAddress now reads the new list. A
				// "Dns.BypassIp" setting still overrides it.
				string bypassAddress = Environment.Settings.Get("Dns.BypassIp", ChooseSystemAddress());
				Environment.Diagnostics.ProfileAsync("Dns.Profile.Bypass", bypassAddress).GetAwaiter().GetResult();
				Proxy.SetBypassIp(bypassAddress);
				NotifyPolicyUpdate();
			}

		}

		public void UpdateDiagnosticsLogs() {
			Proxy.UpdateConnectionInfoLog();
			Proxy.UpdateMessagesInfoLog();
		}

		/// <summary>
		/// The API endpoint always gets the global state. With no identities, one generic frontend
		/// endpoint is used instead of the per-user ones.
		/// </summary>
		private async Task PublishProtectionUpdatedAsync() {
			await PublishProtectionUpdatedAsync("Evrania.Api");

			if (Data.Principal.Identities == null || Data.Principal.Identities.Count == 0) {
				await PublishProtectionUpdatedAsync("Evrania.Frontend");
				return;
			}

			foreach (var id in Data.Principal.Identities) {
				// Identities with session 0, or whose user name cannot be resolved, get no
				// message.
				string fullyQualifiedNameWithoutDomain = ProcessExtensionsStatics.SanitizeUserName(ProcessExtensionsStatics.GetDomainQualifiedUsername(id.SessionIdentifier));
				if (fullyQualifiedNameWithoutDomain == null || id.SessionIdentifier == 0) continue;
				if (id.ProtectionState == ProtectionStates.Disabled) {
					// An identity whose own switch is disabled gets Disabled, unless the global
					// state is already Disabled; then it gets Unprotected.
					await PublishProtectionUpdatedAsync("Evrania.Frontend-" + fullyQualifiedNameWithoutDomain, (Data.Protection == ProtectionStates.Disabled ? ProtectionStates.Unprotected : ProtectionStates.Disabled));
				} else {
					await PublishProtectionUpdatedAsync("Evrania.Frontend-" + fullyQualifiedNameWithoutDomain);
				}
			}
		}

		private async Task PublishProtectionUpdatedAsync(string endpoint, ProtectionStates? protectionOverride = null) {
			await Environment.MessageBus.Send(endpoint, (ProtectionUpdated e) => {
				// The cast relies on the two ProtectionStates enums having the same numeric
				// values. The override, when given, replaces Data.Protection only in this message
				// and the log line.
				e.Protection = (Dns.Messages.Entities.ProtectionStates)(protectionOverride ?? Data.Protection);
				e.DnsServerAvailable = Data.DnsServerAvailable;
			});
			Environment.Log.Info($"PublishProtectionUpdated - ProtectionUpdated message sent to {endpoint} with {protectionOverride ?? Data.Protection}, DnsServerAvailable:{Data.DnsServerAvailable}");
		}

		private async Task PublishRenewCertificateAsync() {
			await Environment.MessageBus.Send("Evrania.Api", (RenewCertificate d) => {});
			Environment.Log.Info("PublishRenewCertificate - RenewCertificate message sent.");
		}

		/// <summary>
		/// Called by PollPropertiesAsync with the latest proxy properties. Values such as "0"
		/// become false and any other integer true. A value that is not an integer is logged and
		/// skipped. A name repeated within one batch makes Add throw into the same catch, so that
		/// entry's data is not applied.
		/// </summary>
		private async Task ProfileProperties(Property[] properties) {
			var profiles = new Dictionary<string, dynamic>();

			if (properties.Length == 0) return;

			foreach (Property property in properties) {
				var profile = ProfilesMap.FirstOrDefault(p => p.Key == property.name);

				if (profile.Key != null) {
					try {
						bool value = Convert.ToBoolean(Convert.ToInt32(property.value));
						profiles.Add(profile.Value, value);

						SetDataFromProperty(profile.Key, value);
					} catch (Exception) {
						Environment.Log.Warn($"ProfileProperties - {property.name}.{property.value} cannot be converted into a valid boolean.");
					}
				}
			}

			if (profiles.Count > 0) await Environment.Diagnostics.ProfileAsync(profiles);
		}

		/// <summary>
		/// Only the server availability property changes the state. It is then reported as
		/// DnsServerAvailable in later ProtectionUpdated messages.
		/// </summary>
		private void SetDataFromProperty(string profileKey, bool value) {
			if (profileKey == "ServerAvailable") UpdateData(() => { Data.DnsServerAvailable = value; });
		}

		private void NotifyUpdates() {
			// Anti-tamper runs whenever settings exist. The certificate is pushed if any of its
			// parts is set, which also means Data.Certificate itself is not null.
			if (Data == null) return;

			if (Data.Settings != null) {
				NotifyAntiTamperUpdate();
			}

			if ((Data.Certificate?.Public != null) || (Data.Certificate?.Intermediates != null) || (Data.Certificate?.PrivateKey != null) || (Data.Certificate?.Authority != null)) {
				NotifyCertificateUpdate();
			}

			if ((Data.Address?.Addresses != null) || (Data.Policy?.DomainBypasses != null) || (Data.Policy?.IpBypasses != null)) {
				NotifyPolicyUpdate();
			}
		}

		private async void NotifyCertificateUpdate() {
			Proxy.SetTlsCert(Data.Certificate.Public, Data.Certificate.Intermediates, Data.Certificate.PrivateKey, Data.Certificate.Authority);
			await Environment.Diagnostics.ProfileAsync(new Dictionary<string, dynamic> {
				{ "Dns.Profile.Certificate.Value", Data.Certificate.Public },
				{ "Dns.Profile.Certificate.Authority", Data.Certificate.Authority?.FirstOrDefault() },
				{ "Dns.Profile.Certificate.IsAuthorityValid", Data.Certificate.Authority != null }
			});
		}

		/// <summary>
		/// Tells the proxy that servers, bypass lists, bypass IP or direct IP settings have
		/// changed.
		/// </summary>
		private void NotifyPolicyUpdate() {
			Proxy.PolicyChanged();
		}

		private void NotifyAntiTamperUpdate() {
			// The proxy is told the disable password state from EnableUserAuthorisation.
			// Data.Settings must not be null here.
			Proxy.DisablePasswordChanged(Data.Settings.EnableUserAuthorisation);
		}

		private IList<string> GetDefaultBypasslist() {
			// These host names are always bypassed. Two of them are taken from the hosts of fixed
			// URIs, and GetDomainBypasslist adds the "*." prefix to each.
			return new List<string> {
				"evrania.lan",
				new Uri("https://api.evrania.com").Host,
				new Uri("https://updates-us.evrania.com").Host,
				"msftncsi.com"
			};
		}

		private List<string> GetSystemDnsAddresses() {
			List<string> systemAddresses = new List<string>();

			// A failure is logged, and the addresses read before it are still returned, so callers
			// never get null.
			try {
				foreach (var address in SystemInfo.GetSystemDnsAddresses()) {
					systemAddresses.Add(address);
					Environment.Log.Info($"GetSystemDnsAddresses - System address: {address}.");
				}
			} catch (Exception ex) {
				Environment.Log.Error($"GetSystemDnsAddresses - Something went wrong retrieving DNS Addresses", ex);
			}

			return systemAddresses;
		}

		private string ChooseSystemAddress() {
			return ChooseSystemAddress(Data.Address.SystemAddresses);
		}

		private string ChooseSystemAddress(IList<string> addresses) {
			string bypassIp = ((addresses != null && addresses.Any()) ? addresses.First() : "0.0.0.0");
			Environment.Log.Info($"ChooseSystemAddress - This system address has been chosen: {bypassIp}");
			return bypassIp;
		}

		/// <summary>
		/// Every state change goes through this method, so the cache always holds the latest Data.
		/// If the update throws, the cache is not written.
		/// </summary>
		private void UpdateData(Action update) {
			update.Invoke();
			Environment.Cache.Set("RelayData", Data);
			Environment.Log.Debug("UpdateData - Cache updated.");
		}
	}
}

/*
 * Keeps one cached CommunicationData record of customer, user and session context, certificate,
 * settings, policy and DNS addresses, refreshes each part through an ICommunicationAgent, and
 * pushes the results to other service endpoints over the message bus. Initialise must run first:
 * it restores or builds Data and creates the agent, and until then every method that checks Agent
 * throws. StartAsync then republishes the restored state and discovers the customer's region. Most
 * changes to Data go through UpdateData, which writes the whole record back to the cache so a
 * restart resumes from it. A change is usually followed by Publish calls that copy the changed
 * part into message types for fixed endpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Infrastructure.Services.Interfaces;
using Evrania.Services.Windows.Interfaces.Data.Authentication;
using NServiceBus;
using NServiceBus.Logging;
using Api.Services.Interfaces;
using Api.Messages.Events;
using Api.Services.Entities;
using Api.Services.Tasks;
using Api.Services.Frameworks.Communication;
using Dns.Messages.Actions;
using Api.Services.Frameworks.Directory;
using Api.Services.Frameworks.Contracts.Responses;
using Api.Services.Frameworks.Communication.Interfaces;
using Evrania.Services.Windows.CloudClient.Api.Authentication;
using Api.Messages.Responses;
using System.Diagnostics;
using Evrania.Services.Windows.CloudClient.Api.Binding;
using Infrastructure.Services.Extensions.Process;
using Infrastructure.Services.Entities;
using Microsoft.Win32;
using PolicyInfo = Api.Services.Entities.PolicyInfo;
using SettingsInfo = Api.Services.Entities.SettingsInfo;
using DiscoveryInfo = Api.Services.Entities.DiscoveryInfo;
using AddressInfo = Api.Services.Entities.AddressInfo;
using ProtectionStates = Api.Services.Entities.ProtectionStates;
using DirectIpModeEnum = Api.Services.Entities.DirectIpModeEnum;
using VerificationMethods = Api.Services.Entities.VerificationMethods;

namespace Api.Services.Providers
{
	/// <summary>
	/// A concrete implementation of the communication provider interface
	/// </summary>
	public class CommunicationProvider : IProvideCommunication
	{

		#region Public Properties

		/// <summary>
		/// The shared state read and changed by nearly every method; it is null until Initialise
		/// either restores it from the "CommunicationData" cache key or builds a default record.
		/// </summary>
		public CommunicationData Data { get; set; }

		#endregion

		#region Private Properties

		private IDefineEnvironment Environment { get; set; }

		private IProvideCertification CertificationProvider { get; set; }

		/// <summary>
		/// Set by Initialise to the injected agent or to a new CommunicationAgent; the public
		/// methods that check it throw ArgumentNullException while it is still null.
		/// </summary>
		private ICommunicationAgent Agent { get; set; }

		private IProcessExtension ProcessExtensions { get; set; }

		private IDirectoryExtensions DirectoryExtensions { get; set; }

		/// <summary>
		/// Static, so it is computed once per process and shared by all instances; Initialise
		/// overwrites both flags when a process helper is passed in. GetDispositionForSession and
		/// GetMainDisposition read them to decide when sessions collapse into a Multiple
		/// disposition.
		/// </summary>
		private static bool IsOnServer = ProcessExtensionsStatics.IsActualServer();

		private static bool IsMultiUser = ProcessExtensionsStatics.IsMultiUserServer();

		#endregion

		#region Constructors

		/// <summary>
		/// Configures the class to start using the supplied parameters
		/// </summary>
		/// <param name="environment"></param>
		/// <param name="certificationProvider"></param>
		public CommunicationProvider(IDefineEnvironment environment, IProvideCertification certificationProvider)
		{
			// Only stores the dependencies; Data, Agent, DirectoryExtensions and ProcessExtensions
			// stay null until Initialise runs.
			Environment = environment;
			CertificationProvider = certificationProvider;
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Restores state from the cache when present, otherwise builds a default record, then
		/// wires the agent and helpers. Each optional argument replaces a concrete default, and
		/// each null argument gets that default. Call this before any other member.
		/// </summary>
		public void Initialise(ICommunicationAgent agent = null, IDirectoryExtensions directory = null, IProcessExtension process = null)
		{
			//Get cached state

			Data = Environment.Cache.Get<CommunicationData>("CommunicationData");

			//Check the configuration file

			var token = CommunicationExtensions.GetCustomerToken();

			//Verify state

			if (Data != null)
			{
				Environment.Log.Info($"Initialise CACHE - customer.token: {token}, Customer Context: {Data.Context.Customer}, User Context Count: {Data.Context.Users?.Count}");

				// Protection is not carried over from the cache: it restarts as Unprotected until
				// UpdateEndpointProtectionAsync reports a state.
				Data.Protection = ProtectionStates.Unprotected;

				// The configured token replaces the cached one and the state drops to Unconfirmed,
				// or Invalid for a null or empty token, so a cached Valid state does not survive a
				// restart and discovery in StartAsync has to confirm it again.
				Data.Context.Customer.Value = token;

				Data.Context.Customer.State = string.IsNullOrEmpty(token) ? ContextStates.Invalid : ContextStates.Unconfirmed;

				// Region URIs return to the configured defaults; the discovered customer region
				// comes back only once DiscoverCustomerAsync succeeds.
				Data.Context.Customer.RegionUri = GetDefaultDiscoveryRegionUri();

				Data.Context.Update.RegionUri = Environment.Settings.Get("Api.Update.RegionUri", "https://updates-us.evrania.com");

				// A cached record may lack these lists; creating them here lets the rest of the
				// class iterate Users and Sessions without null checks.
				if (Data.Context.Session == null)
				{
					Data.Context.Session = new SessionContext() { Sessions = new List<SessionInfo>() };
				}

				if (Data.Context.Users == null)
				{
					Data.Context.Users = new List<UserContextInfo>();
				}

				// Only users that were logged in (Valid) with an identifier survive a restart;
				// entries left Invalid by DiscoverUserAsync or LogoutAsync are dropped here.
				Data.Context.Users.RemoveAll(p => p.Identifier == null || p.State != ContextStates.Valid);
			}
			else
			{
				// With no cache the record starts with the customer Unconfirmed or Invalid, the
				// update context Valid so its region is published by discovery, default settings
				// with DirectIP disabled, an empty policy, and a product version taken from the
				// entry assembly's file version or "TestVersion" when there is no entry assembly.
				Environment.Log.Info($"Initialise NEW - customer.token: {token}");

				//Create a reasonable state

				Data = new CommunicationData
				{
					Context = new ContextData
					{
						Customer = new ContextInfo<string>
						{
							Value = token,
							State = string.IsNullOrEmpty(token) ? ContextStates.Invalid : ContextStates.Unconfirmed,
							RegionUri = GetDefaultDiscoveryRegionUri()
						},

						Users = new List<UserContextInfo>(),

						Update = new ContextInfo<object>
						{
							State = ContextStates.Valid,
							RegionUri = Environment.Settings.Get("Api.Update.RegionUri", "https://updates-us.evrania.com")
						},

						Session = new SessionContext
						{
							Sessions = new List<SessionInfo>()
						},
					},

					Protection = ProtectionStates.Unprotected,

					Settings = new SettingsInfo(false, false, false, false, null, null, null, 0, false, false, false, false, DirectIpModeEnum.Disabled, true, "mail", false),

					Product = new ProductInfo(Assembly.GetEntryAssembly() == null ? "TestVersion" : System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion, DateTime.MinValue),

					Policy = new PolicyInfo(null, null, null, DateTime.MinValue),

					DnsServerAvailable = false
				};
			}

			//Check arguments

			if (agent == null)
			{
				// The default agent works through a WebRequester rooted at the update region
				// setting; its HandleExceptionAsync hook is this class's handler, so request
				// failures invalidate the customer context and republish it.
				var requester = new WebRequester(Environment.Settings.Get("Api.Update.RegionUri", "https://updates-us.evrania.com"))
				{
					HandleExceptionAsync = HandleExceptionAsync
				};

				requester.UpdateCustomer(Data.Context.Customer);

				Agent = new CommunicationAgent(Data.Context, requester);
			}
			else
			{
				Agent = agent;
			}

			//Configure properties

			DirectoryExtensions = directory ?? new DirectoryExtensions(Environment);

			// An injected process helper also replaces the static server flags, which changes the
			// disposition logic for every instance in the process.
			if (process != null)
			{
				ProcessExtensions = process;
				IsOnServer = process.IsActualServer();
				IsMultiUser = process.IsMultiUserServer();
			}
			else
			{
				ProcessExtensions = new ProcessExtension();
			}
			
			Environment.Log.Info($"Initialise RUN - Product Version: {Data.Product?.Version}, Customer Context: {Data.Context.Customer}, User Context Count: {Data.Context.Users.Count}");
		}

		/// <summary>
		/// Chooses between two configured discovery settings by
		/// ProcessExtensionsStatics.IsFedramp(), each with its own default; the result seeds the
		/// customer region until discovery replaces it.
		/// </summary>
		private string GetDefaultDiscoveryRegionUri()
		{
			if (!ProcessExtensionsStatics.IsFedramp())
			{
				return Environment.Settings.Get("Api.Discovery.RegionUri", "https://api.evrania.com");
			}

			return Environment.Settings.Get("Api.FedrampDiscovery.RegionUri", "https://api.evrania-ps-us.com");
		}

		#region Downstream

		/// <summary>
		/// Publishes whatever was restored first, so the other endpoints receive state even when
		/// discovery fails, then runs discovery with the configured token, which republishes the
		/// discovery and context messages once the region is confirmed.
		/// </summary>
		public async Task StartAsync()
		{
			//Publish cache

			await PublishCachedDataAsync();

			//Announce that we are ready

			await DiscoverCustomerAsync(Data.Context.Customer.Value);
		}

		/// <summary>
		/// A null result leaves the customer context as it was (Unconfirmed or Invalid) and
		/// publishes nothing, so ValidateContextAsync tries again later. Example: a fresh token is
		/// Unconfirmed; a successful discovery marks it Valid and stores region code and URI, and
		/// the DiscoveryUpdated message that follows then carries the customer region alongside the
		/// update region.
		/// </summary>
		public async Task<DiscoveryInfo> DiscoverCustomerAsync(string customerToken)
		{
			if (Agent == null)
			{
				throw new ArgumentNullException("DiscoverCustomer - The communication agent is null");
			}
			//Call the Api to discover the customer's correct region data

			var discovery = await Agent.DiscoverCustomerAsync(customerToken);

			if (discovery == null)
			{
				return null;
			}

			Environment.Log.Info($"DiscoverCustomer - Agent.DiscoverCustomer returned with region: {discovery?.RegionUri} ({discovery?.RegionCode}).");

			//Save the customer token and regional address so we don't need to do discovery again

			UpdateData(() =>
			{
				Data.Context.Customer.State = ContextStates.Valid;

				Data.Context.Customer.RegionCode = discovery.RegionCode;

				Data.Context.Customer.RegionUri = discovery.RegionUri;
            });

            await PublishDiscoveryUpdatedAsync();
		    await PublishContextUpdatedAsync();

			Environment.Log.Info("The Api container successfully discovered the region data.");

			await Environment.Diagnostics.ProfileAsync("Api.Profile.Context.Value", Data.Context.Customer.RegionUri);

			return discovery;
		}

		/// <summary>
		/// Whatever the agent returns, null included, the user's entry is added or reset to
		/// Invalid, so an earlier login under that identifier stops counting as Explicit in
		/// GetDispositionForSession until LoginAsync succeeds again. Only DiscoveryUpdated is sent,
		/// not PrincipalUpdated.
		/// </summary>
		public async Task<DiscoveryInfo> DiscoverUserAsync(string secureIdent, string emailAddress)
		{
			if (Agent == null)
			{
				throw new ArgumentNullException("DiscoverUser - The communication agent is null");
			}

			//Call the Api to discover the user's correct region data

			var discovery = await Agent.DiscoverUserAsync(emailAddress);

			Environment.Log.Info($"DiscoverUser - Agent.DiscoverUser returned with email address: {discovery?.EmailAddress} and {discovery?.Methods?.Count} authentication methods.");

			//Save the email address for tracking on set status

			UpdateData(() =>
			{
				if (!Data.Context.Users.Any(u => u.Identifier == secureIdent))
				{
					Data.Context.Users.Add(new UserContextInfo { State = ContextStates.Invalid, Identifier = secureIdent });
				}
				else
				{
					var user = Data.Context.Users.FirstOrDefault(u => u.Identifier == secureIdent);
					if (user == null)
					{
						throw new InvalidOperationException($"{nameof(DiscoverUserAsync)} - User was present a second ago, but is now invalid");
					}
					user.State = ContextStates.Invalid;
				}
			});

			await PublishDiscoveryUpdatedAsync();

			Environment.Log.Info("The Api container successfully discovered the region data.");

			return discovery;
		}

		/// <summary>
		/// Synchronous pass-through to the agent that changes no state; the log shows true when the
		/// result is null or carries no exception.
		/// </summary>
		public FederationInfo Federate(string secureIdent, string emailAddress)
		{
			if (Agent == null)
			{
				throw new ArgumentNullException($"{nameof(Federate)} - The communication agent is null");
			}

			//Call the Api to discover the user's correct region data

			var federation = Agent.Federate(secureIdent, emailAddress);

			Environment.Log.Info($"{nameof(Federate)} - Agent.{nameof(Agent.Federate)} returned with this result: {federation?.Exception == null}.");

			return federation;
		}

		/// <summary>
		/// Does nothing while the customer context is Valid. Otherwise it re-reads the token from
		/// configuration; an empty token returns with the state unchanged, and any other token is
		/// stored as Unconfirmed and rediscovered, which is how the Invalid state set by
		/// HandleExceptionAsync is recovered.
		/// </summary>
		public async Task ValidateContextAsync()
		{
			if (Agent == null)
			{
				throw new ArgumentNullException("ValidateContext - The communication agent is null");
			}

			Environment.Log.Info($"ValidateContext: Customer context state: {Data.Context.Customer.State}.");

			if (Data.Context.Customer.State == ContextStates.Invalid || Data.Context.Customer.State == ContextStates.Unconfirmed)
			{
				Environment.Log.Warn($"ValidateContext - The customer context is {Data.Context.Customer.State}. Reloading from the file system.");

				var token = CommunicationExtensions.GetCustomerToken();

				if (string.IsNullOrEmpty(token))
				{
					Environment.Log.Error("ValidateContext - The new token is invalid (null or empty).");

					return;
				}

				Environment.Log.Info($"ValidateContext - The new token is: {token}.");

				UpdateData(() =>
				{
					Data.Context.Customer.Value = token;

					Data.Context.Customer.State = ContextStates.Unconfirmed;
				});

				await DiscoverCustomerAsync(Data.Context.Customer.Value);
			}
		}

		/// <summary>
		/// Determines the <see cref="ContextStates"/> for a given session
		/// </summary>
		/// <param name="email"></param>
		/// <returns>A <see cref="SessionInfo"/> object containing <see cref="ContextStates"/></returns>
		private async Task<SessionInfo> ResolveSessionInfoForEmail(string email)
		{
			if (email == null)
			{
				return null;
			}

			var session = new SessionInfo();

			// Three outcomes: a null reply gives Unconfirmed, Resolved gives Valid with the remote
			// address, and any other resolution gives Invalid; LocalEmailAddress is always the
			// input. Unconfirmed and Invalid both fail the Valid check in ValidateIdentityAsync,
			// so both are looked up again on the next pass.
			var resolveInfo = await Agent.ResolveUserAsync(email);

			if (resolveInfo == null)
			{
				session.LocalEmailAddress = email;
				session.RemoteEmailAddress = null;
				session.ContextState = ContextStates.Unconfirmed;

				Environment.Log.Info($"{nameof(ResolveSessionInfoForEmail)} - {session.LocalEmailAddress} failed to confirm -> { session.ContextState }");
			}
			else
			{
				switch (resolveInfo.Resolution)
				{
					case ResolutionStates.Resolved:
						session.LocalEmailAddress = email;
						session.RemoteEmailAddress = resolveInfo.EmailAddress;
						session.ContextState = ContextStates.Valid;

						Environment.Log.Info($"{nameof(ResolveSessionInfoForEmail)} - {session.LocalEmailAddress} has been remotely confirmed with {session.RemoteEmailAddress} -> {session.ContextState}");
						break;
					default:
						session.LocalEmailAddress = email;
						session.RemoteEmailAddress = null;
						session.ContextState = ContextStates.Invalid;

						Environment.Log.Warn($"{nameof(ResolveSessionInfoForEmail)} - {session.LocalEmailAddress} has not been remotely confirmed ({resolveInfo.Resolution}) -> {session.ContextState }.");
						break;
				}
			}

			return session;
		}

		/// <summary>
		/// Works on the given list or, when null, on the cached session list in place. Lookups run
		/// only when session authentication is enabled, but PrincipalUpdated is published in every
		/// case. reValidate forces sessions already Valid to be looked up again; sessions whose
		/// SessionState is Default, meaning UpdateSystemSessions matched no live OS session, are
		/// skipped.
		/// </summary>
		public async Task ValidateIdentityAsync(List<SessionInfo> sessionInfos = null, bool reValidate = false)
		{
			var sessions = sessionInfos ?? Data.Context.Session.Sessions;

			if (Data.Settings.EnableSessionAuthentication)
			{
				// Reachability is queried only on domain-joined machines; otherwise it is false
				// without a call.
				var isDomainJoined = DirectoryExtensions.IsDomainJoined();
				var isDomainReachable = isDomainJoined && DirectoryExtensions.IsDomainReachable();

				foreach (var context in sessions)
				{
					if (reValidate || context.ContextState != ContextStates.Valid)
					{
						if (context.SessionState != SessionStates.Default)
						{
							string adMail;

							// Three sources for the address: the directory lookup by SID, username
							// and the configured LDAP attribute when joined and reachable; the
							// address cached on an earlier pass when joined but unreachable, with
							// sessions lacking one skipped and keeping their state; and the Azure
							// lookup by session id when not domain-joined.
							if (isDomainJoined)
							{
								if (isDomainReachable)
								{
									adMail = DirectoryExtensions.GetADEmailAddress(context.SecurityIdentifier, context.Username, Data.Settings.LdapEmailProperty);
								}
								else
								{
									if (context.LocalEmailAddress == null)
									{
										continue;
									}

									adMail = context.LocalEmailAddress;
								}
							}
							else
							{
								adMail = DirectoryExtensions.GetAzureEmailAddress(context.SessionIdentifier);
							}

							// Retrieved Address will be null, if this is a Non Domain Joined (Azure) machine

							if (adMail == null)
							{
								// Without an address the session cannot be matched to a remote
								// user, so it is reset to Unconfirmed; GetDispositionForSession
								// then reports it as Local by its username.
								context.LocalEmailAddress = null;
								context.RemoteEmailAddress = null;
								context.ContextState = ContextStates.Unconfirmed;

								Environment.Log.Info($"{nameof(ValidateIdentityAsync)} - {context.DomainQualifiedUsername}'s email address is unknown. No action required.");

								continue;
							}

							//Resolve the email address

							var info = await ResolveSessionInfoForEmail(adMail);

							if (info != null)
							{
								// Fields are written onto the list entry itself; this method does
								// not call UpdateData, so the change reaches the cache only when a
								// later UpdateData call saves the whole record.
								context.LocalEmailAddress = info.LocalEmailAddress;
								context.RemoteEmailAddress = info.RemoteEmailAddress;
								context.ContextState = info.ContextState;

								Environment.Log.Info($"{nameof(ValidateIdentityAsync)} - {context.DomainQualifiedUsername}'s ({context.LocalEmailAddress}) email has been resolved {context.RemoteEmailAddress}");
							}
							else
							{
								context.LocalEmailAddress = null;
								context.RemoteEmailAddress = null;
								context.ContextState = ContextStates.Unconfirmed;

								Environment.Log.Info($"{nameof(ValidateIdentityAsync)} - {context.DomainQualifiedUsername}'s call failed, reset values");
							}
						}
					}
				}
			}

			// Sent even when session authentication is off, so the other endpoints receive the
			// current identities after every validation pass.
			await PublishPrincipalUpdatedAsync();
		}

		/// <summary>
		/// Renews when any check fails: no certificate, a token differing from the current customer
		/// token (so a token change forces a new certificate), a device identifier differing from
		/// CommunicationDevice.Identifier, a version other than 2, an unset expiration, any missing
		/// part, or IsDueToExpire. Otherwise the cached certificate is kept and nothing is
		/// published.
		/// </summary>
		public async Task UpdateEndpointCertificateAsync()
		{
			if (Agent == null)
			{
				throw new ArgumentNullException("UpdateEndpointCertificate - The communication agent is null");
			}

			//Verify the certificate

			if (Data.Certificate == null || Data.Certificate.Token != Data.Context?.Customer?.Value || Data.Certificate.DeviceIdentifier != CommunicationDevice.Identifier || Data.Certificate.Version != 2 || Data.Certificate.Expiration == DateTime.MinValue || Data.Certificate.Public == null || Data.Certificate.Intermediates == null || Data.Certificate.PrivateKey == null || Data.Certificate.Authority == null || Data.Certificate.IsDueToExpire())
			{
				await RenewCertificateAsync();
			}
		}

		/// <summary>
		/// A null reply keeps the cached policy and returns before publishing. On success the order
		/// is save, publish to the endpoints, then UpdateEndpointStatusAsync, which reports status
		/// to the Api with the new policy.
		/// </summary>
		public async Task UpdateEndpointPoliciesAsync()
		{
			//Call the Api to get the latest endpoint policies

			if (Agent == null)
			{
				throw new ArgumentNullException("UpdateEndpointPolicies - The communication agent is null");
			}

			var info = await Agent.GetEndpointPoliciesAsync();

			// The sum is null when either list is missing and ?? then logs 0; with 3 domain and 2
			// IP bypasses it logs 5.
			Environment.Log.Info($"UpdateEndpointPolicies - Agent.GetEndpointPolicies returned with {info?.DomainBypasses?.Count + info?.IpBypasses?.Count ?? 0} bypasses.");

			//Save the most recent policy state

			if (info == null)
			{
				return;
			}

			// An empty EvraniaIps list from the Api keeps the previous list, so a partial response
			// cannot wipe known addresses.
			if (info.EvraniaIps == null || !info.EvraniaIps.Any())
			{
				info.EvraniaIps = Data.Policy.EvraniaIps;
			}

			UpdateData(() =>
			{
				Data.Policy = info;
			});

			await PublishPolicyUpdatedAsync();
			await UpdateEndpointStatusAsync();

			await Environment.Diagnostics.ProfileAsync(new Dictionary<string, object>
			{
				{ "Api.Profile.Bypasses", info.DomainBypasses },
				{ "Api.Profile.IPBypasses", info.IpBypasses },
				{ "Api.Profile.Updated", Data.Policy.Updated }
			});
		}

		/// <summary>
		/// Fetches settings under the given resilience policy and lays the local DirectIP override
		/// over them before saving. The previous session-authentication flag is read before
		/// Data.Settings is replaced so that a change can trigger UpdateEndpointSessionsAsync. It
		/// then pauses or resumes the update and enrollment tasks, syncs the uninstall data in the
		/// registry, logs out users when user authentication is off, and finally publishes the
		/// settings.
		/// </summary>
		public async Task UpdateEndpointSettingsAsync(ResiliencePolicies resilience)
		{
			if (Agent == null)
			{
				throw new ArgumentNullException("UpdateEndpointSettings - The communication agent is null");
			}

			//Call the Api to get the latest endpoint settings

			var info = await Agent.GetEndpointSettingsAsync(resilience);

			// Read before the null check because both branches apply the override.
			var overrides = CheckLocalOverrides();

			if (info == null)
			{
				//Save in this case

				// Without a local override the cached DirectIP settings are kept.
				UpdateData(() =>
				{
					if (overrides.DirectIp.Item2 != DirectIpOverrideEnum.Default)
					{
						Data.Settings.DirectIpMode = overrides.DirectIp.Item1;
						Data.Settings.DirectIpOverride = overrides.DirectIp.Item2;
					}
				});

				// Only the override pair goes out here, not the full settings, because no new
				// settings arrived.
				await PublishLocalOverrideSettingsAsync("Evrania.Dns");
				await PublishLocalOverrideSettingsAsync("Evrania.Frontend");

				return;
			}
			// A Default override means no local value is set, so the Api's DirectIP settings are
			// kept.
			if (overrides.DirectIp.Item2 != DirectIpOverrideEnum.Default)
			{
				info.DirectIpMode = overrides.DirectIp.Item1;
				info.DirectIpOverride = overrides.DirectIp.Item2;
			}						

			Environment.Log.Info($"UpdateEndpointSettings - Agent.GetEndpointSettings returned with enable auto update: {info.EnableAutoUpdate}, enable user authentication: {info.EnableUserAuthentication}, enforce user authentication: {info.EnforceUserAuthentication}, enable uninstaller password: {info.EnableUninstallPassword} directIP: {info.DirectIpMode}, LDAP Mail Attribute: {info.LdapEmailProperty}, silentUpdate: {info.SilentUpdate}.");

			var sessionSetting = Data.Settings.EnableSessionAuthentication;

			UpdateData(() =>
			{
				//Save the most recent endpoint settings

				Data.Settings = info;
			});

			// Turning session authentication on or off changes how dispositions are computed, so
			// sessions are re-correlated and re-validated at once.
			if (info.EnableSessionAuthentication != sessionSetting)
			{
				await UpdateEndpointSessionsAsync();
			}

			//Pause or resume the auto-update timer tasks

			if (info.EnableAutoUpdate)
			{
				// false resumes the task and true pauses it.
				Environment.PauseTask<EndpointUpdateTask>(false);
			}
			else
			{
				Environment.PauseTask<EndpointUpdateTask>(true);
			}

			//Pause or resume the enrollment timer tasks
			if (info.EnableDeviceEnrollment)
			{
				Environment.PauseTask<EnrollmentCookieRetrievalTask>(false);
			}
			else
			{
				Environment.PauseTask<EnrollmentCookieRetrievalTask>(true);
			}

			// Runs after Data.Settings is replaced because UpdateRemovalData reads the removal
			// fields from Data.Settings.
			UpdateRemovalData();

			//If user authentication is not enabled, log out all authenticated users

			if (!info.EnableUserAuthentication)
			{
				// Identifiers are collected so one LogoutResponse lists every user logged out;
				// LogoutAsync changes only each entry's value and state, not the Users list, so
				// awaiting it inside this foreach does not alter the collection being enumerated.
				var loggedOutUsers = new List<string>();

				foreach (var user in Data.Context.Users)
				{
					if (user.State == ContextStates.Valid)
					{
						await LogoutAsync(user.Identifier);

						loggedOutUsers.Add(user.Identifier);
					}
				}

				// The frontend is told only when at least one user was Valid, and the reason sent
				// is Timeout.
				if (loggedOutUsers.Count() > 0)
				{
					await Environment.MessageBus.Send<LogoutResponse>("Evrania.Frontend", e =>
					{
						e.Result = true;

						e.Reason = LogoutReasons.Timeout;

						e.UserIdentifiers = loggedOutUsers;
					});
				}
			}

			await PublishSettingsUpdatedAsync();
		}

		/// <summary>
		/// Maps the machine's DirectIP override to a mode and override pair: enabled to Enabled,
		/// disabled to Disabled, monitor to Monitored. Any other value leaves DirectIp as
		/// LocalOverrides constructs it, and callers compare its second item with
		/// DirectIpOverrideEnum.Default to decide whether the Api value stands.
		/// </summary>
		private LocalOverrides CheckLocalOverrides()
		{
			var policy = new LocalOverrides();

			if (ProcessExtensionsStatics.DirectIpOverride() == DirectIpOverrideEnum.enabled)
			{
				Environment.Log.Info($"{nameof(CheckLocalOverrides)}- DirectIpOverride.enabled. DirectIP is ON.");

				policy.DirectIp = Tuple.Create(DirectIpModeEnum.Enabled, DirectIpOverrideEnum.enabled);
			}
			else if (ProcessExtensionsStatics.DirectIpOverride() == DirectIpOverrideEnum.disabled)
			{
				Environment.Log.Info($"{nameof(CheckLocalOverrides)} - DirectIpOverride.disabled. DirectIP is OFF");

				policy.DirectIp = Tuple.Create(DirectIpModeEnum.Disabled, DirectIpOverrideEnum.disabled);
			}
			else if (ProcessExtensionsStatics.DirectIpOverride() == DirectIpOverrideEnum.monitor)
			{
				Environment.Log.Info($"{nameof(CheckLocalOverrides)} - DirectIpOverride.monitor. DirectIP is MONITORING");

				policy.DirectIp = Tuple.Create(DirectIpModeEnum.Monitored, DirectIpOverrideEnum.monitor);
			}

			return policy;
		}

		/// <summary>
		/// A null reply keeps the previous addresses. Otherwise each address is logged, the whole
		/// set replaces Data.Address, and only the DNS endpoint is told.
		/// </summary>
		public async Task UpdateDnsAddressesAsync()
		{
			if (Agent == null)
			{
				throw new ArgumentNullException("UpdateDnsAddresses - The communication agent is null");
			}

			//Call the Api to get the latest endpoint addresses

			var info = await Agent.GetDnsAddressesAsync();

			Environment.Log.Info($"UpdateDnsAddresses - Agent.GetDnsAddresses returned with {info?.Addresses?.Count ?? 0} addresses and client: {info?.Client ?? "N/A"}.");

			//Save the most recent addresses

			if (info == null)
			{
				return;
			}

			foreach (var address in info.Addresses)
			{
				Environment.Log.Info($"UpdateDnsAddresses - Agent.GetDnsAddresses returned with dns server: {address.Ip} ({address.Host}) [{address.Priority}]).");
			}

			UpdateData(() =>
			{
				Data.Address = info;
			});

			await PublishAddressUpdatedAsync();

			await Environment.Diagnostics.ProfileAsync("Api.Profile.Addresses", info.Addresses);
		}

		/// <summary>
		/// Only a change in either value is saved and reported; repeating the current state makes
		/// no Api call.
		/// </summary>
		public async Task UpdateEndpointProtectionAsync(ProtectionStates protection, bool dnsServerAvailable)
		{
			//Set the endpoint protection

			if (Data.Protection != protection || Data.DnsServerAvailable != dnsServerAvailable)
			{
				UpdateData(() =>
				{
					Data.Protection = protection;

					Data.DnsServerAvailable = dnsServerAvailable;
				});

				await UpdateEndpointStatusAsync();
			}
		}

		/// <summary>
		/// Marks every session with that id, then re-correlates and re-validates all sessions,
		/// which ends in PrincipalUpdated carrying the new protection state. The change is made in
		/// place, not through UpdateData. An id with no match changes nothing but still triggers
		/// the refresh.
		/// </summary>
		public async Task UpdateUserProtectionAsync(int sessionId, ProtectionStates protection)
		{
			foreach (var context in Data.Context.Session.Sessions.Where(s => s.SessionIdentifier == sessionId))
			{
				context.ProtectionState = protection;
			}

			await UpdateEndpointSessionsAsync();
		}

		/// <summary>
		/// Same as UpdateUserProtectionAsync, applied to every cached session.
		/// </summary>
		public async Task UpdateAllUserProtectionAsync(ProtectionStates protection)
		{
			foreach (var context in Data.Context.Session.Sessions)
			{
				context.ProtectionState = protection;
			}

			await UpdateEndpointSessionsAsync();
		}

		/// <summary>
		/// Does nothing while auto update is off. The local version string is normalised and
		/// compared with the agent's newest update; only a strictly greater version is published,
		/// together with the current silent-update setting.
		/// </summary>
		public async Task UpdateEndpointVersionAsync()
		{
			if (Agent == null)
			{
				throw new ArgumentNullException("UpdateEndpointVersion - The communication agent is null");
			}

			if (!Data.Settings.EnableAutoUpdate)
			{
				return;
			}

			if (Version.TryParse(Data.Product.Version, out var local))
			{
				var version = new Version(local.Major, local.Minor, local.Build, Math.Max(0, local.Revision));

				//Call the Api to get the latest endpoint update

				var info = Agent.GetUpdate();

				if (info != null && info.Version > version)
				{
					Environment.Log.Info($"UpdateEndpointVersion - Current version: {version}, Update available: {info.Version}, SilentUpdate: {Data.Settings.SilentUpdate}");

					await PublishNewUpdateAvailableAsync(info, Data.Settings.SilentUpdate);
				}
				else
				{
					Environment.Log.Info($"UpdateEndpointVersion - Current version: {version}" + (info == null ? ". No updates available." : " is up to date."));
				}
			}
			else
			{
				Environment.Log.Warn("UpdateEndpointVersion - Failed to parse local version!");
			}
		}

		/// <summary>
		/// Returns before the agent check when enrollment is disabled, so it does not throw in that
		/// case. Names come only from sessions whose disposition is Explicit (a logged-in user) or
		/// ImplicitResolved (an address confirmed remotely). The returned cookies are parsed, keyed
		/// by email address and sent to the deployment endpoint.
		/// </summary>
		public async Task RetrieveEnrollmentCookiesAsync()
		{
			if (!Data.Settings.EnableDeviceEnrollment)
			{
				Environment.Log.Info($"{nameof(RetrieveEnrollmentCookiesAsync)} - Device enrollment is not enabled.");

				return;
			}

			if (Agent == null)
			{
				throw new ArgumentNullException($"{nameof(RetrieveEnrollmentCookiesAsync)} - The communication agent is null");
			}

			var userNameList = new List<string>();

			// Iterates a copy of the session list, so the loop is unaffected if the shared list
			// changes while it runs.
			var sessions = new SessionInfo[Data.Context.Session.Sessions.Count];

			Data.Context.Session.Sessions.CopyTo(sessions);

			foreach (var session in sessions)
			{
				var disposition = GetDispositionForSession(session.SecurityIdentifier);

				if (disposition.State == DispositionStates.Explicit || disposition.State == DispositionStates.ImplicitResolved)
				{
					userNameList.Add(disposition.Name);
					Environment.Log.Debug($"{nameof(RetrieveEnrollmentCookiesAsync)} - Session with email found [Email={disposition.Name}]");
				}
			}

			//Call the Api to get the user's enrollment cookies

			var cookies = await Agent.GetEnrollmentCookiesAsync(userNameList);

			if (cookies == null)
			{
				return;
			}

			//Save the cookie data for enrollment

			var cookieDictionary = new Dictionary<string, EnrollmentCookie>();

			foreach (var cookieResponse in cookies)
			{
				Environment.Log.Debug($"{nameof(RetrieveEnrollmentCookiesAsync)} - Cookie received for {cookieResponse.EmailAddress}");

				var parsedCookie = EnrollmentCookie.ParseCookieString(cookieResponse.Cookie);

				Environment.Log.Debug($"{nameof(RetrieveEnrollmentCookiesAsync)} - Overwritten cookie expiry to 60 days...");

				// When the reply holds two cookies for one address, the first one parsed is kept
				// and later ones are dropped.
				if (!cookieDictionary.ContainsKey(cookieResponse.EmailAddress))
				{
					cookieDictionary.Add(cookieResponse.EmailAddress, parsedCookie);
				}

				Environment.Log.Debug($"{nameof(RetrieveEnrollmentCookiesAsync)} - Cookie successfully parsed {parsedCookie.Name}");
			}

			await PublishCookieRetrievedAsync("Evrania.Deployment", cookieDictionary);
		}

		/// <summary>
		/// The order matters: UpdateSystemSessions first marks which cached sessions still match a
		/// live OS session, then ValidateIdentityAsync works on that refreshed list and publishes
		/// the principals.
		/// </summary>
		public async Task UpdateEndpointSessionsAsync()
		{
			var contextSessions = Data.Context.Session.Sessions;

			UpdateSystemSessions(contextSessions);
			await ValidateIdentityAsync(contextSessions);
		}

		/// <summary>
		/// Correlates the cached session list with the OS sessions by domain-qualified username.
		/// Every entry is first reset to Default, so an entry whose user has no OS session stays
		/// Default and is ignored by validation, status, principal and remediation code; matched
		/// entries take the OS state and identifiers; unknown users are appended as Invalid and
		/// Protected. This method does not remove entries.
		/// </summary>
		private void UpdateSystemSessions(List<SessionInfo> contextSessions)
		{
			var sessions = ProcessExtensions.GetSessions();

			Environment.Log.Info($"{nameof(UpdateSystemSessions)} - System sessions found: {sessions.Any()}");
			Environment.Log.Debug($"{nameof(UpdateSystemSessions)} - {contextSessions.Count} contexts to correlate to system sessions");

			foreach (var context in contextSessions)
			{
				Environment.Log.Debug($"{nameof(UpdateSystemSessions)} - Resetting session state for [Context = {context.DomainQualifiedUsername}]");
				context.SessionState = SessionStates.Default;
			}

			if (sessions.Any())
			{
				foreach (var system in sessions)
				{
					Environment.Log.Info($"{nameof(UpdateSystemSessions)} - Operating system session: ID:{system.SessionIdentifier}, UserName:{system.DomainQualifiedUsername} ({system.State}) {system.Station}");

					// Matching is by name, not session id, so a user who signs in again under a
					// new session id keeps the cached email and context state and only the ids are
					// updated.
					var context = contextSessions.FirstOrDefault(s => s.DomainQualifiedUsername == system.DomainQualifiedUsername);
					if (context != null)
					{
						// The enum cast maps the OS session state to SessionStates by numeric
						// value.
						context.SessionState = (SessionStates)system.State;
						context.SessionIdentifier = system.SessionIdentifier;
						context.SecurityIdentifier = system.SecurityIdentifier;
						context.Username = system.Username;

						Environment.Log.Info($"{nameof(UpdateSystemSessions)} - Session updated with username: {context.DomainQualifiedUsername} and state: {context.SessionState}");
					}
					else
					{
						context = new SessionInfo
						{
							ContextState = ContextStates.Invalid,
							SessionState = (SessionStates)system.State,
							SessionIdentifier = system.SessionIdentifier,
							SecurityIdentifier = system.SecurityIdentifier,
							DomainQualifiedUsername = system.DomainQualifiedUsername,
							Username = system.Username,
							ProtectionState = ProtectionStates.Protected
						};

						contextSessions.Add(context);

						Environment.Log.Info($"{nameof(UpdateSystemSessions)} - Session created with username: {context.DomainQualifiedUsername} and state: {context.SessionState}");
					}
				}
			}
		}

		/// <summary>
		/// Writes into the existing Product object and publishes nothing; the new version reaches
		/// the Api with the next status report, which sends Data.Product.
		/// </summary>
		public void UpdateEndpointProduct(string version, DateTime updated)
		{
			//Save the product identifier

			UpdateData(() =>
			{
				Data.Product.Version = version;

				Data.Product.Updated = updated;
			});
		}

		#endregion

		#region Internal Methods

		/// <summary>
		/// Called by UpdateEndpointCertificateAsync when a check fails and needs Agent set by
		/// Initialise. It builds a key pair, requests a certificate for its public key with a
		/// bounded lifetime, saves the result with the private key, authority and token, and sends
		/// it to the DNS endpoint.
		/// </summary>
		public async Task RenewCertificateAsync()
		{
			//Pick up the authority certificates first so that we do not have to redo an entire certificate request
			//if we cannot find the required CA certificate.

			var authority = CertificationProvider.GetAuthority();

			Environment.Log.Info($"RenewCertificate - CertificationProvider.GetAuthority returned with number of authorities: {authority?.Count ?? 0}");

			//Create a key pair

			var keyPair = CertificationProvider.GenerateKeyPair();

			if (keyPair != null && keyPair.IsValid)
			{
				Environment.Log.Info("RenewCertificate - KeyPair is valid");
			}
			else
			{
				Environment.Log.Error("RenewCertificate - Invalid KeyPair");
				// No certificate is asked for without a valid key pair.
				return;
			}

			//Determine certificate expiry

			var expiry = Environment.Settings.Get("Api.Certificate.Expiry", 172800);

			//Sanity check the value

			if (expiry < 301)
			{
				// The requested lifetime is held within 301 to 172800 seconds: a setting of 60
				// becomes 301, 500000 becomes 172800, and the default 172800 passes unchanged.
				expiry = 301;
			}
			else if (expiry > 172800)
			{
				expiry = 172800;
			}

			Environment.Log.Info($"RenewCertificate - certificate requested with expiry: {expiry} secs.");

			//Call the Api to get an endpoint certificate

			var info = await Agent.GetEndpointCertificateAsync(keyPair.Public, expiry);

			// A null reply leaves the previous certificate in place, which still fails the checks
			// in UpdateEndpointCertificateAsync, so renewal is tried again on the next call.
			if (info == null)
			{
				return;
			}

			//Save the most recent endpoint certificate

			Environment.Log.Info($"RenewCertificate - Agent.GetEndpointCertificate returned with public certificate length: {info?.Public?.Length ?? 0}, intermediate certificates length: {info.Intermediates?.Length ?? 0},  expiry: {info?.Expiration}");

			// Three values are read from certificate extensions by their identifiers; the account
			// code and device identifier are stored, while the version is only logged.
			var accountCode = CommunicationExtensions.GetCertificateExtension(info.Public, "2.5.29.980");
			var deviceID = CommunicationExtensions.GetCertificateExtension(info.Public, "2.5.29.982");
			string version = CommunicationExtensions.GetCertificateExtension(info.Public, "2.5.29.984");
			Environment.Log.Info($"RenewCertificate - Account code: {accountCode}, Device: {deviceID}, Version: {version}");

			//Save but don't publish until we use it to make some requests

			UpdateData(() =>
			{
				// The agent's certificate object is stored and completed with the local private
				// key, the authority chain and the current customer token; the stored token is
				// what lets UpdateEndpointCertificateAsync notice a later token change.
				Data.Certificate = info;

				Data.Certificate.PrivateKey = keyPair.Private;

				Data.Certificate.Authority = authority;

				Data.Certificate.AccountCode = accountCode;

				Data.Certificate.DeviceIdentifier = deviceID;

				Data.Certificate.Token = Data.Context.Customer.Value;
			});

			// Only the DNS endpoint receives the certificate, private key included.
			await PublishCertificateUpdatedAsync();
			Environment.Log.Info($"The Api container successfully renewed the certificate.");
		}

		/// <summary>
		/// Pass-through to the agent; the log shows true when the result is null or carries no
		/// exception.
		/// </summary>
		public async Task<LogInfo> UploadLogAsync(string path)
		{
			if (Agent == null)
			{
				throw new ArgumentNullException("UploadLog - The communication agent is null");
			}

			//Call the Api to upload a log file

			var info = await Agent.UploadLogAsync(path);

			Environment.Log.Info($"UploadLog - Agent.UploadLog returned with this result: {info?.Exception == null}.");

			return info;
		}

		/// <summary>
		/// Calls the agent synchronously despite the async signature. A returned binding makes the
		/// user an Explicit principal named by the binding's email; without one, a two-step
		/// authentication exception is turned into a verification prompt for the caller.
		/// </summary>
		public async Task<LoginInfo> LoginAsync(string secureIdent, string emailAddress, string password, string key, LoginMethods method, string token, string verificationCode)
		{
			if (Agent == null)
			{
				throw new ArgumentNullException("Login - The communication agent is null");
			}

			//Send the user credentials to the Api. Transmission is secured by the certificate key pair.

			var info = Agent.Login(secureIdent, emailAddress, password, key, method, token, verificationCode);

			Environment.Log.Info($"Login - Agent.Login returned with {(info?.Binding?.AccessKey != null ? "an access key" : "FAILED")}");

			if (info.Binding != null)
			{
				//Save the user credentials so that we can use them in preference to customer credentials for all requests. Save in
				//the current customer state in case we lose our profile token and go unprotected. This is a rare case, but will help
				//prevent customers from having all their sites blocked.

				UpdateData(() =>
				{
					// Adds a Valid entry for a new identifier or revalidates an existing one;
					// either way Value holds the email that GetDispositionForSession reports as
					// the Explicit name.
					if (!Data.Context.Users.Any(u => u.Identifier == secureIdent))
					{
						Data.Context.Users.Add(new UserContextInfo { State = ContextStates.Valid, Identifier = secureIdent, Value = info.Binding.Email });
					}
					else
					{
						var user = Data.Context.Users.FirstOrDefault(u => u.Identifier == secureIdent);
						if (user == null)
						{
							throw new InvalidOperationException($"{nameof(DiscoverUserAsync)} - User was present a second ago, but is now invalid");
						}
						user.State = ContextStates.Valid;
						user.Value = info.Binding.Email;
					}
				});

				await PublishPrincipalUpdatedAsync();

				Environment.Log.Info($"The Api container successfully logged in.");
			}
			else
			{
				// The two-step exception is not returned as an error: its binding is serialized so
				// the caller can send it back with a code, the exception is cleared,
				// VerificationRequired is set, and VerificationCodeValid is false only when the
				// method status is Unauthorized or Denied.
				if (info.Exception is TwoStepAuthenticationException)
				{
					var twoStepAuthenticationException = info.Exception as TwoStepAuthenticationException;

					var apiBinding = twoStepAuthenticationException.ApiBinding;

					info.VerificationBinding = apiBinding.Serialize();
					info.Exception = null;
					info.VerificationRequired = true;
					info.VerificationMethod = (VerificationMethods)apiBinding.AuthenticationCodeDeliveryMethod;
					info.VerificationRecipient = apiBinding.AuthenticationCodeDeliveryAddress;
					if (twoStepAuthenticationException.Method.AuthStatus == AuthMethodStatus.Unauthorized ||
						twoStepAuthenticationException.Method.AuthStatus == AuthMethodStatus.Denied)
					{
						info.VerificationCodeValid = false;
					}
					else
					{
						info.VerificationCodeValid = true;
					}
				}				
				// Logged as an error on every path without a binding, the two-step case included.
				Environment.Log.Error($"The Api container encountered an error while attempting to login.", new Exception("Login - Login failed."));
			}

			return info;
		}

		/// <summary>
		/// An unknown identifier returns false with nothing published. A known one keeps its entry
		/// but loses its email and becomes Invalid, so its disposition falls back to the session;
		/// Initialise drops such entries on the next start.
		/// </summary>
		public async Task<LogoutInfo> LogoutAsync(string secureIdent)
		{
			var userContext = Data.Context.Users.FirstOrDefault(u => u.Identifier == secureIdent);

			if (userContext == null)
			{
				return new LogoutInfo(false);
			}

			UpdateData(() =>
			{
				userContext.Value = null;
				userContext.State = ContextStates.Invalid;
			});

			await PublishPrincipalUpdatedAsync();

			return new LogoutInfo(true);
		}

		/// <summary>
		/// Refreshes settings with minimum retry and timeout, but any failure is only logged and
		/// the cached AuthorisationHash is used. The password's hash is compared with the stored
		/// one; on a match the DNS endpoint is sent ToggleProtection with Enabled set to false.
		/// </summary>
		public async Task<AuthorisationInfo> AuthoriseAsync(string password, bool user)
		{
			//update the 'UpdateEndpointSettingsAsync' to use a policy 

			try
			{
				await UpdateEndpointSettingsAsync(new ResiliencePolicies(RetryPolicies.Minimum, TimeoutPolicies.Minimum));
			}
			catch (Exception ex)
			{
				Environment.Log.Warn($"Authorise - The settings cannot be retrieved. {ex.Message}");
			}					
			
			var result = Data.Settings.AuthorisationHash == CommunicationExtensions.GetAuthorisationHash(password);

			// Disable endpoint protection

			if (result)
			{
				await Environment.MessageBus.Send<ToggleProtection>("Evrania.Dns", p => p.Enabled = false);

				Environment.Log.Info("Authorise - ExecuteProtectionAction message sent.");
			}

			//Return the result

			return new AuthorisationInfo(result);
		}

		/// <summary>
		/// Same refresh and hash check as AuthoriseAsync, but a match disables protection only for
		/// sessions with the given id instead of messaging the DNS endpoint.
		/// </summary>
		public async Task<AuthorisationInfo> AuthoriseUserAsync(int sessionId, string username, string password)
		{
			//update the 'UpdateEndpointSettingsAsync' to use a policy 

			try
			{
				await UpdateEndpointSettingsAsync(new ResiliencePolicies(RetryPolicies.Minimum, TimeoutPolicies.Minimum));
			}
			catch (Exception ex)
			{
				Environment.Log.Warn($"{nameof(AuthoriseUserAsync)} - The settings cannot be retrieved. {ex.Message}");
			}

			//Verify the password

			var result = Data.Settings.AuthorisationHash == CommunicationExtensions.GetAuthorisationHash(password);

			// Disable endpoint protection

			if (result)
			{
				//Remove or update list

				await UpdateUserProtectionAsync(sessionId, ProtectionStates.Disabled);

				Environment.Log.Info($"{nameof(AuthoriseUserAsync)} - user {sessionId} has been disabled.");
			}

			//Return the result

			return new AuthorisationInfo(result);
		}

		#endregion

		#region Background Methods

		/// <summary>
		/// Builds one disposition per session with a live OS session, with multiUserBypass set so
		/// each keeps its own state, plus a main disposition from GetMainDisposition; both go to
		/// the Api with protection, policy, product, certificate, settings and DNS availability.
		/// The result is only logged.
		/// </summary>
		private async Task UpdateEndpointStatusAsync()
		{
			//Call the Api to set the protection state

			if (Agent == null)
			{
				throw new ArgumentNullException("UpdateEndpointStatus - The communication agent is null");
			}

			var dispositions = new List<DispositionInfo>();

			var sessions = Data.Context.Session.Sessions.Where(s => s.SessionState != SessionStates.Default).ToList();

			foreach (var context in sessions)
			{
				dispositions.Add(GetDispositionForSession(context.SecurityIdentifier, true));
			}

			var status = await Agent.SetStatusAsync(Data.Protection, GetMainDisposition(dispositions), dispositions.ToArray(), Data.Policy, Data.Product, Data.Certificate, Data.Settings, Data.DnsServerAvailable);

			Environment.Log.Info($"UpdateEndpointStatus - Agent.SetStatus returned with this result: {status?.Result ?? false}");

			await Environment.Diagnostics.ProfileAsync(new Dictionary<string, object>
			{
				{ "Api.Profile.Device.Identifier", CommunicationDevice.Identifier },
				{ "Api.Profile.Device.Name", CommunicationDevice.Name }
			});
		}

		/// <summary>
		/// Runs the change, then writes the whole Data record under the key Initialise reads, so a
		/// restart resumes from it. The change is applied to the live object first; if update
		/// throws, nothing is cached but any fields it already set stay changed.
		/// </summary>
		private void UpdateData(Action update)
		{
			//Update and cache the state so that we can use it if we restart the agent

			update();

			Environment.Cache.Set("CommunicationData", Data);

			Environment.Log.Info($"{nameof(UpdateData)} - Cache updated. Customer State: {Data.Context.Customer.State}, Grid: '{Data.Context.Customer.RegionUri}' - User State Count: {Data.Context.Users.Count}");
		}

		/// <summary>
		/// Produces matching identity and disposition lists, one pair per session with a live OS
		/// session, from a copy of the session list. IsMainDisposition marks the session whose id
		/// equals the active session id from ProcessExtensionsStatics. No multi-user bypass is
		/// passed, so on a single-user server with several sessions each disposition reads
		/// Multiple.
		/// </summary>
		private void BuildPrincipalData(out List<IdentityData> identities, out List<DispositionData> dispositions)
		{
			identities = new List<IdentityData>();
			dispositions = new List<DispositionData>();

			var activeSessionId = ProcessExtensionsStatics.GetActiveSessionIdenfier();

			var sessions = new SessionInfo[Data.Context.Session.Sessions.Count];

			Data.Context.Session.Sessions.CopyTo(sessions);

			foreach (var context in sessions)
			{
				if (context.SessionState != SessionStates.Default)
				{
					identities.Add(new IdentityData
					{
						SecurityIdentifier = context.SecurityIdentifier,
						State = (IdentityStates)context.ContextState,
						Type = IdentityTypes.System,
						LocalUserName = context.DomainQualifiedUsername,
						LocalEmailAddress = context.LocalEmailAddress,
						RemoteEmailAddress = context.RemoteEmailAddress,
						SessionIdentifier = context.SessionIdentifier,
						ProtectionState = (Api.Messages.Events.ProtectionStates)context.ProtectionState,
						IsMainDisposition = activeSessionId == context.SessionIdentifier
					});

					var disposition = GetDispositionForSession(context.SecurityIdentifier);

					dispositions.Add(new DispositionData(disposition.Name, (DispositionTypes)disposition.State, disposition.Count, context.SecurityIdentifier));
				}
			}
		}

		/// <summary>
		/// Re-sends principals, settings and policy to one named endpoint, for when that endpoint
		/// restarts; unlike PublishCachedDataAsync it sends no certificate, address or discovery
		/// data.
		/// </summary>
		public async Task RefreshContainerData(string endpoint)
		{
			if (Data == null)
			{
				return;
			}

			//Send updates for the cached and current state. This is required when an endpoint service restarts and the state
            //needs to be propagate to all the other endpoints in the system.

			if (Data.Context != null)
			{
                BuildPrincipalData(out var identities, out var dispositions);

                await PublishPrincipalUpdatedAsync(endpoint, identities, dispositions);
            }
			if (Data.Settings != null)
			{
				await PublishSettingsUpdatedAsync(endpoint);
			}

			if (Data.Policy != null)
			{
				await PublishPolicyUpdatedAsync(endpoint);
			}
		}

		/// <summary>
		/// Each part is sent only when present, and the cached certificate is held back when
		/// IsExpired reports true.
		/// </summary>
		private async Task PublishCachedDataAsync()
		{
			if (Data == null)
			{
				return;
			}

			//Send updates for the cached data. This is required when an endpoint service restarts and requires a certain state
            //to make requests and send messages.

			if (Data.Context != null)
			{
				await PublishDiscoveryUpdatedAsync();
				await PublishPrincipalUpdatedAsync();
			}

			if (Data.Certificate != null && !Data.Certificate.IsExpired())
			{
				await PublishCertificateUpdatedAsync();
			}

			if (Data.Settings != null)
			{
				await PublishSettingsUpdatedAsync();
			}

			if (Data.Address != null)
			{
				await PublishAddressUpdatedAsync();
			}

			if (Data.Policy != null)
			{
				await PublishPolicyUpdatedAsync();
			}
		}

		/// <summary>
		/// These fan-out helpers fix which endpoints get each message: policy to DNS and frontend;
		/// certificate, address, discovery and context to DNS only; settings to DNS, deployment,
		/// frontend and remediation; updates to deployment and frontend; principals to all four.
		/// </summary>
		private async Task PublishPolicyUpdatedAsync()
		{
			//Broadcast the PolicyUpdated message

			await PublishPolicyUpdatedAsync("Evrania.Dns");
			await PublishPolicyUpdatedAsync("Evrania.Frontend");
		}

		private async Task PublishCertificateUpdatedAsync()
		{
			//Broadcast the CertificateUpdated message

			await PublishCertificateUpdatedAsync("Evrania.Dns");
		}

		private async Task PublishAddressUpdatedAsync()
		{
			//Broadcast the AddressUpdated message

			await PublishAddressUpdatedAsync("Evrania.Dns");
		}

		private async Task PublishDiscoveryUpdatedAsync()
		{
			//Broadcast the DiscoveryUpdated message

			await PublishDiscoveryUpdatedAsync("Evrania.Dns");
		}

		private async Task PublishSettingsUpdatedAsync()
		{
			//Broadcast the SettingsUpdated message

			await PublishSettingsUpdatedAsync("Evrania.Dns");
			await PublishSettingsUpdatedAsync("Evrania.Deployment");
			await PublishSettingsUpdatedAsync("Evrania.Frontend");
			await PublishSettingsUpdatedAsync("Evrania.Remediation");
		}

		private async Task PublishNewUpdateAvailableAsync(UpdateInfo info, bool silentUpdate)
		{
			await PublishNewUpdateAvailableAsync("Evrania.Deployment", info, silentUpdate);
			await PublishNewUpdateAvailableAsync("Evrania.Frontend", info, silentUpdate);
		}

		private async Task PublishContextUpdatedAsync()
		{
			//Broadcast the ContextUpdated message

			await PublishContextUpdatedAsync("Evrania.Dns");
		}

		/// <summary>
		/// The lists are built once and the same objects are passed for each endpoint.
		/// </summary>
		private async Task PublishPrincipalUpdatedAsync()
		{
			//Broadcast the PrincipalUpdated message

			BuildPrincipalData(out List<IdentityData> identities, out List<DispositionData> dispositions);

			await PublishPrincipalUpdatedAsync("Evrania.Dns", identities, dispositions);
			await PublishPrincipalUpdatedAsync("Evrania.Frontend", identities, dispositions);
			await PublishPrincipalUpdatedAsync("Evrania.Remediation", identities, dispositions);
			await PublishPrincipalUpdatedAsync("Evrania.Deployment", identities, dispositions);
		}

		#region Public Helpers

		/// <summary>
		/// Reads Data.Certificate without a null check, so callers invoke it only after a
		/// certificate is cached; the private key travels in the message.
		/// </summary>
		private async Task PublishCertificateUpdatedAsync(string endpoint)
		{
			//Broadcast the CertificateUpdated message

			await Environment.MessageBus.Send<CertificateUpdated>(endpoint, e =>
			{
				e.CertInfo = new CertificateEventInfo
				{
					Public = Data.Certificate.Public,
					Intermediates = Data.Certificate.Intermediates,
					PrivateKey = Data.Certificate.PrivateKey,
					Authority = Data.Certificate.Authority
				};
			});

			Environment.Log.Info($"PublishCertificateUpdated - CertificateUpdated message sent to {endpoint}.");

			await Environment.Diagnostics.ProfileAsync("Api.Profile.Account", Data.Certificate.AccountCode);
		}

		private async Task PublishAddressUpdatedAsync(string endpoint)
		{
			//Broadcast the AddressUpdated message

			await Environment.MessageBus.Send<AddressUpdated>(endpoint, e =>
			{
				// Each address is copied field by field into the message type; a null address list
				// is passed through as null.
				e.Address = new Api.Messages.Events.AddressInfo(Data.Address.Addresses?.Select(a => new Api.Messages.Events.AddressData { Host = a.Host, Ip = a.Ip, Priority = a.Priority }).ToList());
			});

			Environment.Log.Info("PublishAddressUpdated - AddressUpdated message sent.");
		}

		private async Task PublishCookieRetrievedAsync(string endpoint, Dictionary<string, EnrollmentCookie> cookies)
		{
			//Broadcast the EnrollmentCookieReceived message

			await Environment.MessageBus.Send<EnrollmentCookieReceived>(endpoint, e =>
			{
				e.UserCookies = cookies;
			});

			Environment.Log.Info($"{nameof(PublishCookieRetrievedAsync)} - EnrollmentCookieReceived message sent.");
		}

		private async Task PublishPolicyUpdatedAsync(string endpoint)
		{
			//Broadcast the PolicyUpdated message

			await Environment.MessageBus.Send<PolicyUpdated>(endpoint, e =>
			{
				// Reads Data.Policy directly; each caller sends it only after a policy is set or
				// checked for null.
				e.Policy = new Api.Messages.Events.PolicyInfo(Data.Policy.DomainBypasses, Data.Policy.IpBypasses, Data.Policy.EvraniaIps, Data.Policy.Updated.ToString());
			});

			Environment.Log.Info($"PublishPolicyUpdated - PolicyUpdated message sent to {endpoint}.");
		}

		private async Task PublishSettingsUpdatedAsync(string endpoint)
		{
			//Broadcast the SettingsUpdated message

			await Environment.MessageBus.Send<SettingsUpdated>(endpoint, e =>
			{
				// Only whether an authorisation hash is set is sent, not the hash itself;
				// DirectIpMode is cast to the message enum by numeric value.
				e.Settings = new Api.Messages.Events.SettingsInfo(Data.Settings.EnableAutoUpdate, Data.Settings.EnableUserAuthentication, Data.Settings.EnforceUserAuthentication, Data.Settings.AuthorisationHash != null, Data.Settings.EnableFileRemediation, Data.Settings.EnableFileRemediationToasts, Data.Settings.EnableDeviceEnrollment, (Api.Messages.Events.DirectIpModeEnum)Data.Settings.DirectIpMode, Data.Settings.AllowInternalIps, Data.Settings.DirectIpOverride, Data.Settings.LdapEmailProperty);
			});

			Environment.Log.Info($"PublishSettingsUpdated - SettingsUpdated message sent to {endpoint}.");
		}

		private async Task PublishLocalOverrideSettingsAsync(string endpoint)
		{
			await Environment.MessageBus.Send<LocalOverrideSettingsUpdated>(endpoint, e =>
			{
				e.LocalOverrides = new LocalOverrideSettings((Api.Messages.Events.DirectIpModeEnum)Data.Settings.DirectIpMode, Data.Settings.DirectIpOverride);
			});
			Environment.Log.Info($"PublishLocalOverrideSettings - LocalOverrideSettings message sent to {endpoint}.");
		}

		/// <summary>
		/// Only Valid contexts add a region. Example: on a new record the customer is Unconfirmed
		/// and the update context Valid, so the list holds just the update region; after successful
		/// discovery it holds the customer region followed by the update region.
		/// </summary>
		private async Task PublishDiscoveryUpdatedAsync(string endpoint)
		{
			//Broadcast the DiscoveryUpdated message

			var regions = new List<string>();

			//Insert the customer discovered data

			if (Data.Context.Customer.State == ContextStates.Valid)
			{
				regions.Add(Data.Context.Customer.RegionUri);
			}

			//Insert the update discovered data

			if (Data.Context.Update.State == ContextStates.Valid)
			{
				regions.Add(Data.Context.Update.RegionUri);
			}

			await Environment.MessageBus.Send<DiscoveryUpdated>(endpoint, e =>
			{
				e.Discovery = new Api.Messages.Events.DiscoveryInfo(regions);
			});

			Environment.Log.Info("PublishDiscoveryUpdated - DiscoveryUpdated message sent.");
		}

		private async Task PublishNewUpdateAvailableAsync(string endpoint, UpdateInfo info, bool silentUpdate)
		{
			// Version is sent as a string, and the silent flag comes from the caller rather than
			// from info.
			await Environment.MessageBus.Send<NewUpdateAvailable>(endpoint, e =>
			{
				e.Info = new NewUpdateInfo()
				{
					Version = info.Version.ToString(),

					FileName = info.FileName,

					FileHashSha256 = info.FileHashSha256,

					DownloadUrl = info.DownloadUrl,

					SilentUpdate = silentUpdate
				};
			});

			Environment.Log.Info($"{nameof(PublishNewUpdateAvailableAsync)} - NewUpdateAvailable message sent.");
		}

		private async Task PublishContextUpdatedAsync(string endpoint)
		{
			//Broadcast the ContextUpdated message

			await Environment.MessageBus.Send<ContextUpdated>(endpoint, e =>
			{
				// Sends only whether the customer context is Valid; the null-conditional makes a
				// missing customer read as not valid.
				e.Customer = new ContextInfo(Data.Context.Customer?.State == ContextStates.Valid);
			});

			Environment.Log.Info("PublishContextUpdated - ContextUpdated message sent.");
		}

		private async Task PublishPrincipalUpdatedAsync(string endpoint, List<IdentityData> identities, List<DispositionData> dispositions)
		{
			//Broadcast the PrincipalUpdated message

			await Environment.MessageBus.Send<PrincipalUpdated>(endpoint, e =>
			{
				e.Principal = new PrincipalInfo(identities, dispositions);
			});
			Environment.Log.Info($"{nameof(PublishPrincipalUpdatedAsync)} - PrincipalUpdated message sent to {endpoint}.");

			// The session list profiled here is read again at send time, not taken from the
			// identities and dispositions passed in.
			await Environment.Diagnostics.ProfileAsync(new Dictionary<string, object>
			{
				{ "Api.Profile.Identities", identities },
				{ "Api.Profile.Dispositions", dispositions },
				{ "Api.Profile.Sessions", Data.Context.Session.Sessions.Where(s => s.SessionState != SessionStates.Default).ToList() }
			});
		}

		/// <summary>
		/// Skips when any removal field is missing or iterations is 0, leaving the registry
		/// untouched. Otherwise it writes hash, salt and iteration count under one HKLM key when
		/// the uninstall password is enabled, or deletes that key tree when not. Registry errors,
		/// including a missing key on delete, are logged and not rethrown, so the settings update
		/// continues.
		/// </summary>
		private void UpdateRemovalData()
		{
			//Store the hash in the registry

			if (Data.Settings.RemovalHash == null || Data.Settings.RemovalSalt == null || Data.Settings.RemovalIterations == 0)
			{
				return;
			}

			if (Data.Settings.EnableUninstallPassword)
			{
				//Save the password

				try
				{
					using (var key = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\Evrania Security Agent\\MSIStrings"))
					{
						key.SetValue("MSA.Hash", Data.Settings.RemovalHash);
						key.SetValue("MSA.Salt", Data.Settings.RemovalSalt);
						key.SetValue("MSA.Iterations", Data.Settings.RemovalIterations);
					}

					Environment.Log.Info($"{nameof(UpdateRemovalData)} - Uninstaller password successfully updated.");
				}
				catch (Exception ex)
				{
					Environment.Log.Error($"{nameof(UpdateRemovalData)} - {ex.Message}");
				}
			}
			else
			{
				//Remove any password

				try
				{
					Registry.LocalMachine.DeleteSubKeyTree("SYSTEM\\CurrentControlSet\\Services\\Evrania Security Agent\\MSIStrings");

					Environment.Log.Info($"{nameof(UpdateRemovalData)} - Uninstaller password successfully removed.");
				}
				catch (Exception ex)
				{
					Environment.Log.Error($"{nameof(UpdateRemovalData)} - {ex.Message}");
				}
			}
		}

		/// <summary>
		/// Takes the first case that matches, in order: a Valid logged-in user gives Explicit with
		/// the user's email; disabled session authentication gives Anonymous with count 0; no
		/// session gives None; a Valid session gives ImplicitResolved with the remote address; an
		/// Invalid or Unconfirmed session gives ImplicitNotFound with its local address or, lacking
		/// one, Local with its username; any other state gives Local.
		/// </summary>
		private DispositionInfo GetDispositionForSession(string secureIdent, bool multiUserBypass = false)
		{
			var session = Data.Context.Session.Sessions.FirstOrDefault(s => s.SecurityIdentifier == secureIdent);

			var user = Data.Context.Users.FirstOrDefault(u => u.Identifier == secureIdent);

			DispositionInfo dispo;

			if (user?.State == ContextStates.Valid)
			{
				dispo = new DispositionInfo(user.Value, DispositionStates.Explicit, 1);
			}
			else if (!Data.Settings.EnableSessionAuthentication)
			{
				dispo = new DispositionInfo(null, DispositionStates.Anonymous, 0);
			}
			else if (session == null)
			{
				dispo = new DispositionInfo(null, DispositionStates.None, 0);
			}
			else if (session.ContextState == ContextStates.Valid)
			{
				dispo = new DispositionInfo(session.RemoteEmailAddress, DispositionStates.ImplicitResolved, 1);
			}
			else if (session.ContextState == ContextStates.Invalid || session.ContextState == ContextStates.Unconfirmed)
			{
				if (session.LocalEmailAddress != null)
				{
					dispo = new DispositionInfo(session.LocalEmailAddress, DispositionStates.ImplicitNotFound, 1);
				}
				else
				{
					dispo = new DispositionInfo(session.DomainQualifiedUsername, DispositionStates.Local, 1);
				}
			}
			else
			{
				dispo = new DispositionInfo(session.DomainQualifiedUsername, DispositionStates.Local, 1);
			}

			// Protection and SID come from the session; with no session the disposition is
			// Unprotected and carries no SID.
			dispo.Protection = session != null ? session.ProtectionState : ProtectionStates.Unprotected;
			dispo.SecureId = session?.SecurityIdentifier;

			//Modify our response for multiuser and non domain joined machines

			if (!multiUserBypass && IsOnServer && !IsMultiUser)
			{
				if (Data.Context.Session.Sessions.Count(s => s.SessionState != SessionStates.Default) > 1)
				{
					dispo.State = DispositionStates.Multiple;
					dispo.Count = Data.Context.Session.Sessions.Count(s => s.SessionState != SessionStates.Default);
				}
			}

			Environment.Log.Info($"GetDisposition - {dispo.Name}, {dispo.State} ({dispo.Count}) {dispo.Protection}");

			return dispo;
		}

		/// <summary>
		/// On a server, one disposition is returned as is and several collapse into Multiple with
		/// their count, so 2 sessions give Multiple, 2. With no dispositions, or off a server, the
		/// disposition of the active session's SID is used, looked up through the instance
		/// ProcessExtensions rather than the statics.
		/// </summary>
		private DispositionInfo GetMainDisposition(List<DispositionInfo> dispos)
		{
			if (IsOnServer)
			{
				//Only 1 session found on Terminal server, use as main dispo

				if (dispos.Count == 1)
				{
					return dispos.First();
				}

				if (dispos.Count > 1)
				{
					return new DispositionInfo(null, DispositionStates.Multiple, dispos.Count);
				}
			}

			// Other multi-user scenario supported by ProcessExtensionsStatics.GetActiveSessionIdenfier()
			// so retain previous (original) code behaviour
			string secureIdent = ProcessExtensions.GetSecurityIdentifier(ProcessExtensions.GetActiveSessionIdenfier());

			return GetDispositionForSession(secureIdent, false);
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Hooked into the default WebRequester by Initialise. It invalidates the customer context,
		/// caches that and tells the DNS endpoint; ValidateContextAsync later sees Invalid,
		/// re-reads the token and rediscovers.
		/// </summary>
		private async Task HandleExceptionAsync(Exception exception, List<ExceptionInfo> exceptions, string endpoint, string identifier)
		{
			//Warn and update the state

			Environment.Log.Warn($"{nameof(HandleExceptionAsync)} - {endpoint} - The customer context will be invalidated. {exception.Message}");

			UpdateData(() =>
			{
				Data.Context.Customer.State = ContextStates.Invalid;
			});

			await PublishContextUpdatedAsync();
		}

		#endregion

		#region RemediationHashes

		/// <summary>
		/// Returns null, not an empty list, when there are no cached sessions. Otherwise it sends
		/// one disposition name per live session, which is null for Anonymous or None dispositions
		/// and otherwise an email or a username depending on the case chosen in
		/// GetDispositionForSession.
		/// </summary>
		public async Task<List<RemediationHashResponse>> GetRemediationHashes()
		{
			if (Agent == null)
			{
				throw new ArgumentNullException($"{nameof(GetRemediationHashes)} - The communication agent is null");
			}

			var userNameList = new List<string>();

			if (Data.Context.Session.Sessions.Count == 0)
			{
				Environment.Log.Info($"{nameof(GetRemediationHashes)} - no users to get hashes for as there are no sessions.");

				return null;
			}

			var sessions = new SessionInfo[Data.Context.Session.Sessions.Count];

			Data.Context.Session.Sessions.CopyTo(sessions);

			foreach (var context in sessions)
			{
				if (context.SessionState != SessionStates.Default)
				{
					userNameList.Add(GetDispositionForSession(context.SecurityIdentifier).Name);
				}
			}

			var responses = await Agent.GetRemediationHashes(userNameList);

			Environment.Log.Info($"{nameof(GetRemediationHashes)} - Agent.{nameof(Agent.GetRemediationHashes)} returned with hashes for {responses?.Count} users.");

			return responses;
		}

		#endregion

		#region ReportRemediationResults

		public async Task<List<ResultInfo>> ReportRemediationResults(string machineName, List<UserRemediationResult> results)
		{
			if (Agent == null)
			{
				throw new ArgumentNullException($"{nameof(ReportRemediationResults)} - The communication agent is null");
			}

			// Forwards the results unchanged; the log counts the response entries whose Exception
			// is set.
			var response = await Agent.ReportRemediationResult(machineName, results);

			Environment.Log.Debug($"{nameof(ReportRemediationResults)} - Agent.ReportRemediationResults returned with {response.Count(x => x.Exception != null)} error(s).");

			return response;
		}

		#endregion

		#endregion

		#endregion
	}
}

/*
 * Wraps the native proxy calls inherited from ProxyNatives behind managed methods. Setters copy
 * lists and nested objects into native record arrays and pass each array with its element count.
 * Poll methods pull queued state, actions, properties and log lines out of the native side, and
 * the property and log polls wrap their reads in the matching start and stop calls. The
 * constructor starts the proxy and stores the outcome in a static flag shared by every instance.
 * PollState and PollPropertiesAsync remember the last values seen so that callers hear only about
 * changes.
 */
using Dns.Services.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Dns.Services.Frameworks
{
	class ProxyInteraction : ProxyNatives
	{
		public class Property
		{
			public string name;
			public string value;
		}
		public class ImplicitUser
		{
			public UserState State;

			public string LocalUsername;

			public string LocalEmail;

			public string RemoteEmail;

			public override string ToString()
			{
				return string.Format("(State= {0} LocalUsername= {1} LocalEmail={2} RemoteEmail= {3})", State, LocalUsername, LocalEmail, RemoteEmail);
			}
		}
		public class ExplicitUser
		{
			public UserState State;

			public string RemoteEmail;

			public override string ToString()
			{
				return string.Format("(State= {0} RemoteEmail= {1}", this.State, this.RemoteEmail);
			}
		}
		public class UserSessions
		{
			public int SessionId;
			public string SId;

			public DNSProxyOverrideSwitchState SwitchState;

			public ImplicitUser ImplicitUser;

			public ExplicitUser ExplicitUser;

			public override string ToString()
			{
				return string.Format("SessionID= {0} SId= {1} DNSProxyOverrideSwitchState= {2} ImplicitUser= {3} ExplicitUser= {4}", SessionId, SId, SwitchState, this.ImplicitUser, this.ExplicitUser);
			}
		}
		public class ServerRecord
		{
			public string Hostname;

			public string Ip;

			public int Priority;

			public override string ToString()
			{
				return string.Format("Hostname= {0} IP= {1} Priority= {2}", this.Hostname, this.Ip, this.Priority);
			}
		}

		/// <summary>
		/// Last unpacked state values. They start at each enum's zero value, so a first poll that
		/// reads all zeros reports no change.
		/// </summary>
		private ProxyState oldState;
		private ProxySubState oldSubState;
		private DNSProxyOverrideSwitchState oldOverrideState;
		private Property[] PropertiesCache;
		internal static bool StartupSuccessful = true;

		public ProxyInteraction()
		{
			// The flag is static, so the most recently constructed instance decides its value.
			StartupSuccessful = StartProxy();
		}

		public bool PollState(out ProxyState state, out ProxySubState subState, out DNSProxyOverrideSwitchState overrideState)
		{
			// The native value packs state in bits 16-31, sub-state in bits 8-15 and override
			// state in bits 0-7. For 0x030201 this gives state 3, sub-state 2 and override state
			// 1.
			ulong packed = PollState();
			state = (ProxyState)(packed >> 16 & 65535UL);
			subState = (ProxySubState)(packed >> 8 & 255UL);
			overrideState = (DNSProxyOverrideSwitchState)(packed & 255UL);
			// Returns true and stores the new triple only when at least one part differs from the
			// previous poll.
			if (state != this.oldState || subState != this.oldSubState || overrideState != this.oldOverrideState)
			{
				this.oldState = state;
				this.oldSubState = subState;
				this.oldOverrideState = overrideState;
				return true;
			}
			return false;
		}
		public void SetProtection(bool enable)
		{
			OnSetProtection(enable);
		}
		public void PolicyChanged()
		{
			OnDnsPolicyChanged();
		}
		public void DisablePasswordChanged(bool valid)
		{
			AntiTamperPasswordChanged(valid);
		}
		public void CustomerTokenValidityChanged(bool valid)
		{
			CustomerTokenChanged(valid);
		}
		public void SetTlsCert(string publicCert, string intermediateCert, string privateKey, List<string> certAuthority)
		{
			// The authority list must be non-null, because it is copied to an array and its count
			// is read.
			SetTlsCert(publicCert, intermediateCert, privateKey, certAuthority.ToArray(), certAuthority.Count);
		}
		public void SetBypassIp(string ip)
		{
			ProxyNatives.SetBypassIp(ip);
		}
		public void SetPort(int port)
		{
			ProxyNatives.SetPort(port);
		}
		public void SetUserContexts(List<UserSessions> sessions, bool enableUsers, bool forceSingleUser)
		{
			// Each session needs non-null ExplicitUser and ImplicitUser objects, since their
			// fields are read directly while the native records are built.
			SetUsersContext((from s in sessions
			select new ProxyUserSessions
			{
				SwitchState = s.SwitchState,
				SId = s.SId,
				SessionId = s.SessionId,
				ExplicitUser = new ProxyExplicitUser
				{
					RemoteEmail = s.ExplicitUser.RemoteEmail,
					State = s.ExplicitUser.State
				},
				ImplicitUser = new ProxyImplicitUser
				{
					LocalEmail = s.ImplicitUser.LocalEmail,
					LocalUsername = s.ImplicitUser.LocalUsername,
					RemoteEmail = s.ImplicitUser.RemoteEmail,
					State = s.ImplicitUser.State
				}
			}).ToArray(), sessions.Count, enableUsers, forceSingleUser);
		}
		public void SetServerIps(ServerRecord[] serverRecords)
		{
			SetServerIps((from r in serverRecords
			select new ProxyServerRecord
			{
				Hostname = r.Hostname,
				Ip = r.Ip,
				Priority = r.Priority
			}).ToArray(), serverRecords.Length);
		}
		public void SetBypassLists(string[] domainBypass, string[] ipBypass)
		{
			// Both arrays must be non-null because their lengths are read. The domain list is sent
			// before the IP list.
			SetBypasslist(domainBypass, domainBypass.Length);
			SetIpBypasslist(ipBypass, ipBypass.Length);
		}
		public void SetDirectIpSettings(DirectIpAction action, bool ignore)
		{
			SetDirectIpAction(action);
			SetIgnoreLocalTraffic(ignore);
		}
		public void NetworkChanged(NetworkChanges change)
		{
			ProxyNatives.NetworkChanged(change);
		}
		public void UpdateConnectionInfoLog()
		{
			UpdateConnectionLog();
		}
		public void UpdateMessagesInfoLog()
		{
			UpdateMessageLog();
		}
		public async Task PollActionsAsync(Func<DNSActionTypes, Task> act)
		{
			// Drains the action queue. PollAction returns -1 once the queue is empty, and each
			// action's callback is awaited before the next action is fetched.
			for (int action = PollAction(); action != -1; action = PollAction())
			{
				await act((DNSActionTypes)action);
			}
		}
		public async Task PollPropertiesAsync(Func<Property[], Task> act)
		{
			List<Property> newproperties = new List<Property>();
			StartPollProperties();
			// The capacities of 255 and 20 characters are also passed as the most the native call
			// may write. Both builders are cleared after each property so that the next read
			// starts empty.
			StringBuilder propName = new StringBuilder(255);
			StringBuilder propValue = new StringBuilder(20);
			while (PollProperty(propName, 255U, propValue, 20U))
			{
				newproperties.Add(new Property
				{
					name = propName.ToString(),
					value = propValue.ToString()
				});
				propName.Clear();
				propValue.Clear();
			}
			StopPollProperties();
			// The callback fires when there is no cache yet, when the count differs, or when some
			// new property lacks an exact name-and-value match in the cache. A cache of {a=1}
			// against new {a=2} has equal counts but no match, so it fires. A mere reordering does
			// not fire it.
			if (PropertiesCache == null || PropertiesCache.Length != newproperties.Count || newproperties.Any(prop => PropertiesCache.FirstOrDefault(p => p.name == prop.name && p.value == prop.value) == null))
			{
				PropertiesCache = newproperties.ToArray();
				await act(PropertiesCache);
			}
		}
		public async Task PollLogsAsync(Func<LogLevel, string, Task> act)
		{
			StartPollLogs();
			while (!LogDrained())
			{
				// The next line's size sets the builder capacity passed to PollLog, which fills
				// the builder and returns the level. A negative size reads nothing, and the loop
				// asks LogDrained again.
				int bufsize = GetNextLogLineSize();
				if (bufsize >= 0)
				{
					StringBuilder buf = new StringBuilder(bufsize);
					await act(PollLog(buf, (uint)bufsize), buf.ToString());
					buf.Clear();
				}
			}
			StopPollLogs();
		}
	}
}

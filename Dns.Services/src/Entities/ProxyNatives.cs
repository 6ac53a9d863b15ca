/*
 * Declares the managed side of a native DNS proxy library. It holds enums and structs that mirror
 * the library's types, and P/Invoke entry points. These start the proxy and push configuration
 * such as certificates, bypass lists, server records, user sessions, protection and network
 * events. Others poll the proxy for actions, state, properties and log lines. The class has no
 * instance members, and every extern call except SetDumpFileName is protected, so calls go through
 * this class or a subclass.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Dns.Services.Entities
{
    internal class ProxyNatives
    {
        public enum DNSActionTypes
        {
            Ping,
            RenewCerts
        }

        /// <summary>
        /// Byte-backed so it takes one byte in the marshalled ProxyUserSessions layout; ENABLED is
        /// 0 and DISABLED is 1.
        /// </summary>
        public enum DNSProxyOverrideSwitchState : byte
        {
            ENABLED,
            DISABLED,
        }

        /// <summary>
        /// Ordinals 0, 1 and 2 line up with Disabled, Enabled and Monitored in DirectIpModeEnum.
        /// </summary>
        public enum DirectIpAction
        {
            Disable,
            Enforce,
            Monitor
        }

        /// <summary>
        /// PollLog returns one of these, with TRACE as 0 and CONNECTION as 9.
        /// </summary>
        public enum LogLevel
        {
            TRACE,
            DEBUG,
            INFO,
            WARNING,
            ERROR,
            FATAL,
            TRACE_POSITIVE,
            TRACE_NEGATIVE,
            MESSAGE,
            CONNECTION,
        }

        public enum NetworkChanges
        {
            GoneOnline,
            GoneOffline,
            CaptivePortalActive,
            CaptivePortalGone,
            NetworkChanged,
            /// <summary>
            /// Aliases share values: InternetConnectionCaptive is 2 like CaptivePortalActive, and
            /// InternetConnectionNonCaptive is 3 like CaptivePortalGone. NetworkChanged gets the
            /// same integer whichever name is used.
            /// </summary>
            InternetConnectionCaptive = CaptivePortalActive,
            InternetConnectionNonCaptive = CaptivePortalGone
        }

        /// <summary>
        /// Field order defines the sequential layout that native code reads, and string fields are
        /// marshalled as ANSI pointers.
        /// </summary>
        protected struct ProxyExplicitUser
        {
            public UserState State;
            public string RemoteEmail;
        };

        protected struct ProxyImplicitUser
        {
            public UserState State;
            public string LocalUsername;
            public string LocalEmail;
            public string RemoteEmail;
        };

        /// <summary>
        /// Passed as an array to SetServerIps together with its element count, and field order
        /// fixes the native layout.
        /// </summary>
        protected struct ProxyServerRecord
        {
            public string Hostname;
            public string Ip;
            public int Priority;
        };

        public enum ProxyState : ushort
        {
            IDLE,
            INITIALIZING,
            RUNNING,
            FATAL,
            STOPPED
        }

        public enum ProxySubState : byte
        {
            NONE,
            PROTECTED,
            PAUSED
        }

        protected struct ProxyUserSessions
        {
            public int SessionId;
            public string SId;
            public DNSProxyOverrideSwitchState SwitchState;
            public ProxyImplicitUser ImplicitUser;
            public ProxyExplicitUser ExplicitUser;
        };

        /// <summary>
        /// Connected and Valid are both 0, and Disconnected and Invalid are both 1, so each pair
        /// means the same value.
        /// </summary>
        public enum UserState
        {
            Valid,
            Invalid,
            Connected = Valid,
            Disconnected = Invalid
        }

        /// <summary>
        /// U1 makes the return value be read as a single byte instead of the default four-byte
        /// Win32 BOOL.
        /// </summary>
        [DllImport("WindowsDNSProxy.dll", EntryPoint = "StartProxy")]
        [return: MarshalAs(UnmanagedType.U1)]
        protected static extern bool StartProxy();

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "SetDumpFileName", CharSet = CharSet.Ansi)]
        public static extern void SetDumpFileName(string dumpFile);

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "OnDnsPolicyChanged")]
        protected static extern void OnDnsPolicyChanged();

        /// <summary>
        /// The bool carries no MarshalAs, so it is passed as the default four-byte Win32 BOOL.
        /// </summary>
        [DllImport("WindowsDNSProxy.dll", EntryPoint = "OnSetProtection")]
        protected static extern void OnSetProtection(bool enable);

        /// <summary>
        /// rootCertLen gives the number of rootCert entries, because the array reaches native code
        /// as a pointer without its length.
        /// </summary>
        [DllImport("WindowsDNSProxy.dll", EntryPoint = "SetTlsCert", CharSet = CharSet.Ansi)]
        protected static extern void SetTlsCert(
            string cert,
            string intermediate,
            string privateKey,
            string[] rootCert,
            int rootCertLen
        );

        /// <summary>
        /// contextLen gives the number of session structs in contexts.
        /// </summary>
        [DllImport("WindowsDNSProxy.dll", EntryPoint = "SetUsersContext", CharSet = CharSet.Ansi)]
        protected static extern void SetUsersContext(
            ProxyUserSessions[] contexts,
            int contextLen,
            bool enabled,
            bool userOverride
        );

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "NetworkChanged")]
        protected static extern void NetworkChanged(NetworkChanges network);

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "AntiTamperPasswordChanged")]
        protected static extern void AntiTamperPasswordChanged(bool valid);

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "CustomerTokenChanged")]
        protected static extern void CustomerTokenChanged(bool isCustomerValid);

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "UpdateConnectionLog")]
        protected static extern void UpdateConnectionLog();

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "UpdateMessageLog")]
        protected static extern void UpdateMessageLog();

        /// <summary>
        /// len gives the entry count of the ANSI string array, as with the other list setters.
        /// </summary>
        [DllImport("WindowsDNSProxy.dll", EntryPoint = "SetBypasslist", CharSet = CharSet.Ansi)]
        protected static extern void SetBypasslist(
            string[] bypassList,
            int len
        );

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "SetIpBypasslist", CharSet = CharSet.Ansi)]
        protected static extern void SetIpBypasslist(
           string[] ipBypassList,
           int len
       );
        [DllImport("WindowsDNSProxy.dll", EntryPoint = "SetDirectIpAction")]
        protected static extern void SetDirectIpAction(DirectIpAction ipAction);

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "SetIgnoreLocalTraffic")]
        protected static extern void SetIgnoreLocalTraffic(bool ignore);

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "SetBypassIp", CharSet = CharSet.Ansi)]
        protected static extern void SetBypassIp(string bypassIp);        

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "SetServerIps", CharSet = CharSet.Ansi)]
        protected static extern void SetServerIps(
            ProxyServerRecord[] serverIps,
            int len
        );

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "SetPort")]
        protected static extern void SetPort(int port);

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "PollAction")]
        protected static extern int PollAction();

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "PollState")]
        protected static extern uint PollState();

        /// <summary>
        /// Property polling has paired Start and Stop calls around PollProperty, and log polling
        /// does the same around PollLog.
        /// </summary>
        [DllImport("WindowsDNSProxy.dll", EntryPoint = "StartPollProperties")]
        protected static extern void StartPollProperties();

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "StopPollProperties")]
        protected static extern void StopPollProperties();

        /// <summary>
        /// Native code fills caller-owned StringBuilder buffers whose capacities are passed as
        /// keyLen and valueLen, and the result is read as a one-byte bool.
        /// </summary>
        [DllImport("WindowsDNSProxy.dll", EntryPoint = "PollProperty", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U1)]
        protected static extern bool PollProperty(System.Text.StringBuilder key, uint keyLen, System.Text.StringBuilder value, uint valueLen);

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "StartPollLogs")]
        protected static extern void StartPollLogs();

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "StopPollLogs")]
        protected static extern void StopPollLogs();

        /// <summary>
        /// Writes a log line into buf, with bufLen giving its capacity, and returns that line's
        /// level.
        /// </summary>
        [DllImport("WindowsDNSProxy.dll", EntryPoint = "PollLog", CharSet = CharSet.Ansi)]
        protected static extern LogLevel PollLog(StringBuilder buf, uint bufLen);

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "LogDrained")]
        [return: MarshalAs(UnmanagedType.U1)]
        protected static extern bool LogDrained();

        [DllImport("WindowsDNSProxy.dll", EntryPoint = "GetNextLogLineSize")]
        protected static extern int GetNextLogLineSize();

    }
}

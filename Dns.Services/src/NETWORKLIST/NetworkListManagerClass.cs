// Stand-in for the Windows Network List Manager COM server (netlistmgr, not on Linux): the
// networks are this machine's network interfaces that are up. An interface with an address has
// local connectivity, one with a default gateway too has internet connectivity, per family. No
// captive portal can be seen without probing outside this machine, so none is reported.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NETWORKLIST
{
    public class NetworkListManager : INetworkListManager
    {
        public IEnumNetworks GetNetworks(NLM_ENUM_NETWORK flags)
        {
            var networks = NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(i => new Network(i))
                .Where(n => (flags & (n.IsConnected ? NLM_ENUM_NETWORK.NLM_ENUM_NETWORK_CONNECTED : NLM_ENUM_NETWORK.NLM_ENUM_NETWORK_DISCONNECTED)) != 0)
                .ToList();
            return new Networks(networks);
        }

        private class Networks : IEnumNetworks
        {
            private readonly Queue<INetwork> remaining;

            public Networks(IEnumerable<INetwork> networks)
            {
                remaining = new Queue<INetwork>(networks);
            }

            public void Next(uint celt, out INetwork rgelt, ref uint pceltFetched)
            {
                rgelt = remaining.Count > 0 ? remaining.Dequeue() : null;
                pceltFetched = rgelt == null ? 0u : 1u;
            }

            public IEnumerator GetEnumerator() => remaining.GetEnumerator();
        }

        private class Network : INetwork, IPropertyBag
        {
            private readonly NLM_CONNECTIVITY connectivity;

            public Network(NetworkInterface networkInterface)
            {
                IsConnected = networkInterface.OperationalStatus == OperationalStatus.Up;
                if (!IsConnected) return;

                var properties = networkInterface.GetIPProperties();
                foreach (var family in new[] { AddressFamily.InterNetwork, AddressFamily.InterNetworkV6 })
                {
                    var v4 = family == AddressFamily.InterNetwork;
                    if (properties.UnicastAddresses.Any(a => a.Address.AddressFamily == family))
                        connectivity |= v4 ? NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_LOCALNETWORK : NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_LOCALNETWORK;
                    if (properties.GatewayAddresses.Any(g => g.Address.AddressFamily == family))
                        connectivity |= v4 ? NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_INTERNET : NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_INTERNET;
                }
            }

            public bool IsConnected { get; }

            public NLM_CONNECTIVITY GetConnectivity() => connectivity;

            /// <summary>The internet connectivity flags of a family; no web hijack (captive portal) is seen here.</summary>
            public void RemoteRead(string pszPropName, out object pVar, IErrorLog pErrorLog, uint varType, object pUnkObj)
            {
                pVar = 0u;
            }
        }
    }
}

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NETWORKLIST
{
    //see https://msdn.microsoft.com/en-au/library/windows/desktop/dd439579%28v=vs.85%29.aspx

    /// <summary>
    /// Provides access to network connections and enables applications to receive notifications when this collection changes.
    /// </summary>
    [ComImport]
    [Guid("DCB00003-570F-4A9B-8D69-199FDBA5723B")]
    public interface IEnumNetworks : System.Collections.IEnumerable
    {
        /// <summary>
        /// Returns INetwork instances from an enumerator object that enumerates through the INetworkListManager::GetNetworks collection retrieves.
        /// </summary>
        /// <param name="celt">The number of INetwork instances to return.</param>
        /// <param name="rgelt">A pointer to the requested INetwork instances.</param>
        /// <param name="pceltFetched">A pointer that, if non-NULL, indicates the number of INetwork instances this function successfully returned.</param>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        void Next([In] uint celt, [MarshalAs(UnmanagedType.Interface)] out INetwork rgelt, [In] [Out] ref uint pceltFetched);
    }

    /// <summary>
    /// Represents a combination of network adapters as a single network.
    /// </summary>
    [ComImport]
    [Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B")]
    public interface INetwork
    {
        /// <summary>
        /// Retrieves the network connectivity status of the network.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(11)]
        NLM_CONNECTIVITY GetConnectivity();
    }

    /// <summary>
    /// Specifies the network status when enumerating network adapters connected to the local computer
    /// </summary>
    public enum NLM_ENUM_NETWORK
    {
        /// <summary>
        /// Flag values: ALL is CONNECTED combined with DISCONNECTED, 0x1 | 0x2 = 0x3.
        /// </summary>
        NLM_ENUM_NETWORK_CONNECTED = 0x1,
        NLM_ENUM_NETWORK_DISCONNECTED = 0x2,
        NLM_ENUM_NETWORK_ALL = 0x3,
    }
}

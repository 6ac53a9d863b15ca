using System;
using System.Runtime.InteropServices;

namespace NETWORKLIST
{
    /// <summary>
    /// Manages the networks of the machine (the Network List Manager of netlistmgr).
    /// </summary>
    [ComImport]
    [Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INetworkListManager
    {
        [DispId(1)]
        IEnumNetworks GetNetworks([In] NLM_ENUM_NETWORK flags);
    }

    /// <summary>
    /// Connectivity of a network, per address family (flags).
    /// </summary>
    [Flags]
    public enum NLM_CONNECTIVITY
    {
        NLM_CONNECTIVITY_DISCONNECTED = 0x0,
        NLM_CONNECTIVITY_IPV4_NOTRAFFIC = 0x1,
        NLM_CONNECTIVITY_IPV6_NOTRAFFIC = 0x2,
        NLM_CONNECTIVITY_IPV4_SUBNET = 0x10,
        NLM_CONNECTIVITY_IPV4_LOCALNETWORK = 0x20,
        NLM_CONNECTIVITY_IPV4_INTERNET = 0x40,
        NLM_CONNECTIVITY_IPV6_SUBNET = 0x100,
        NLM_CONNECTIVITY_IPV6_LOCALNETWORK = 0x200,
        NLM_CONNECTIVITY_IPV6_INTERNET = 0x400
    }

    /// <summary>
    /// Named properties of a network (read as NA_InternetConnectivityV4/V6).
    /// </summary>
    [ComImport]
    [Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPropertyBag
    {
        void RemoteRead([In, MarshalAs(UnmanagedType.LPWStr)] string pszPropName, [MarshalAs(UnmanagedType.Struct)] out object pVar, [In] IErrorLog pErrorLog, [In] uint varType, [In, MarshalAs(UnmanagedType.IUnknown)] object pUnkObj);
    }

    [ComImport]
    [Guid("3127CA40-446E-11CE-8135-00AA004BB851")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IErrorLog
    {
        void AddError([In, MarshalAs(UnmanagedType.LPWStr)] string pszPropName, [In] IntPtr pExcepInfo);
    }
}

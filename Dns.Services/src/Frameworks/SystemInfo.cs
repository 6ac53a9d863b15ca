/*
 * Lists the DNS server addresses configured for network interfaces that are up and not
 * receive-only. On Windows it reads each interface's IPv4 and IPv6 settings from the registry,
 * preferring the static NameServer value over the DHCP-supplied one. When either registry key is
 * missing, it falls back to the addresses each interface reports itself. The result is lazy: the
 * registry keys are opened when enumeration starts and released when it ends. Duplicates across
 * interfaces are kept.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Microsoft.Win32;

using static System.Environment;

namespace Dns.Services.Frameworks
{
	static class SystemInfo
	{
		public static IEnumerable<string> GetSystemDnsAddresses()
		{
			var nics = NetworkInterface.GetAllNetworkInterfaces();

			using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces", false))
			using (var v6Key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces", false))
			{
				// Without the Windows TCP/IP settings (Mono), each interface's resolvers are its own.
				if (key == null || v6Key == null)
				{
					foreach (var nic in nics)
						if (nic.OperationalStatus == OperationalStatus.Up && !nic.IsReceiveOnly)
							foreach (var address in nic.GetIPProperties().DnsAddresses)
								yield return address.ToString();
					yield break;
				}

				foreach (var nic in nics)
				{
					if (nic.OperationalStatus != OperationalStatus.Up || nic.IsReceiveOnly)
					{
						continue;
					}

					if (nic.Supports(NetworkInterfaceComponent.IPv4))
					{
						// Subkeys are named by the interface Id. An interface without a subkey
						// contributes no IPv4 servers.
						using (var subKey = key.OpenSubKey(nic.Id, false))
						{
							if (subKey != null)
							{
								string staticDns = (string)subKey.GetValue("NameServer");
								string dynamicDns = (string)subKey.GetValue("DhcpNameServer");

								if (!string.IsNullOrEmpty(staticDns))
								{
									// Entries may be separated by commas or spaces, and empty
									// pieces are dropped, so "A, B" yields A and B.
									foreach (var ip in staticDns.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
									{
										yield return ip;
									}
								}
								else if (!string.IsNullOrEmpty(dynamicDns))
								{
									foreach (var ip in dynamicDns.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
									{
										yield return ip;
									}
								}
							}
						}
					}

					if (nic.Supports(NetworkInterfaceComponent.IPv6))
					{
						using (var subKey = v6Key.OpenSubKey(nic.Id, false))
						{
							if (subKey == null)
							{
								// Moves on to the next interface. Leaving the using block this way
								// still disposes the subkey first.
								continue;
							}

							string staticDns = (string)subKey.GetValue("NameServer");
							string dynamicDns = (string)subKey.GetValue("DhcpNameServer");

							if (!string.IsNullOrEmpty(staticDns))
							{
								foreach (var ip in staticDns.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
								{
									yield return ip;
								}
							}
							else if (!string.IsNullOrEmpty(dynamicDns))
							{
								foreach (var ip in dynamicDns.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
								{
									yield return ip;
								}
							}
						}
					}
				}
			}
		}
	}
}

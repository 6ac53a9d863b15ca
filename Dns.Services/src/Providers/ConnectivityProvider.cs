/*
 * Tracks whether the machine is online or behind a captive portal and tells the relay provider
 * when that changes. Initialise sets HTTP defaults, snapshots the network interfaces, subscribes
 * to address and availability change events and creates the Network List Manager. StartAsync and
 * both event handlers diff the interfaces and run GatherNetworkInformationAsync, which asks
 * GetCaptiveStates for a verdict and compares it with the stored Data snapshot. Changes are sent
 * to the relay, profiled, and used to pause or resume OfflineTask, which calls back in through
 * ExecuteOfflineCheckAsync. Stop unsubscribes the handlers and releases the COM object.
 */
using System;
using System.Net.NetworkInformation;
using System.Net;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using Infrastructure.Services.Interfaces;
using Dns.Services.Entities;
using Dns.Services.Interfaces;
using Dns.Services.Tasks;

namespace Dns.Services.Providers
{
	public class ConnectivityProvider : IProvideConnectivity
	{
	    /// <summary>
	    /// Bit tested in the NA_InternetConnectivityV4 and NA_InternetConnectivityV6 network
	    /// properties; when it is set, that address family is treated as hijacked by a captive
	    /// portal.
	    /// </summary>
	    private const int NLM_INTERNET_CONNECTIVITY_WEBHIJACK = 0x0001;

		public ConnectivityProvider(IDefineEnvironment environment, IProvideRelay relayProvider)
		{
			Environment = environment;
			RelayProvider = relayProvider;
		}

		private IDefineEnvironment Environment { get; set; }
		private IProvideRelay RelayProvider { get; set; }
		/// <summary>
		/// Last published connectivity result. Each full gathering run replaces it with a new
		/// instance, and only fields that differ from it trigger relay updates.
		/// </summary>
		private ConnectivityData Data { get; set; }
		NetworkInterface[] NetworkInterfaces { get; set; }
		string[] NetworkAddresses { get; set; }
		NETWORKLIST.NetworkListManager networkListManager { get; set; }

		public void Initialise()
		{
			// DnsRefreshTimeout is in milliseconds, so cached DNS lookups expire almost at once.
			// Together with the bypassed HTTP cache, requests made after a network change do not
			// reuse old resolved addresses or cached responses.
			ServicePointManager.DnsRefreshTimeout = 1;
			ServicePointManager.DefaultConnectionLimit = 100;
			HttpWebRequest.DefaultCachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.BypassCache);
			// Seeding the snapshot here means the first DetectDifferences call compares against it
			// and reports only interfaces that appeared or vanished since Initialise.
			NetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
			NetworkChange.NetworkAddressChanged += HandleNetworkAddressChanged;
			NetworkChange.NetworkAvailabilityChanged += HandleNetworkAvailabilityChanged;
			// All flags start false, so the first check reports GoneOffline only if the machine is
			// offline, and reports a captive change only if a portal is found.
			Data = new ConnectivityData
			{
				IsOffline = false,
				IsCaptiveNetwork = false,
				IsIPv6 = false,
				IsRunning = false,
				LastRun = DateTime.UtcNow
			};
			// Creates the Network List Manager; a COM object is released again in Stop.
			networkListManager = new NETWORKLIST.NetworkListManager();
		}

		/// <summary>
		/// Initialise must run first, because it creates Data and the Network List Manager that the
		/// calls below use.
		/// </summary>
		public async Task StartAsync()
		{
			PrintNetworkInfo();
			DetectDifferences();
			await GatherNetworkInformationAsync();
			if (!Data.IsOffline)
			{
				Environment.PauseTask<OfflineTask>(true);
			}
		}

		public void Stop()
		{
			NetworkChange.NetworkAddressChanged -= HandleNetworkAddressChanged;
			NetworkChange.NetworkAvailabilityChanged -= HandleNetworkAvailabilityChanged;
			if (Marshal.IsComObject(networkListManager)) Marshal.ReleaseComObject(networkListManager);
		}

		/// <summary>
		/// Entry point used by OfflineTask; it runs the same gathering logic as the change
		/// handlers, including the 60-second overlap guard.
		/// </summary>
		public async Task ExecuteOfflineCheckAsync()
		{
			await GatherNetworkInformationAsync();
		}

		/// <summary>
		/// Runs through the logic of checking captive portals, internet connectivity and IPv6 and propagates changes
		/// to their respective consumers after it finishes.
		/// </summary>
		/// <returns>Task.</returns>
		private async Task GatherNetworkInformationAsync()
		{
			// There is a lot of logic in this function. Since it is a set of matching finger prints, it requires a 
			// reference check to indicate its source.
			// http://techblog.appnexus.com/2013/how-windows-8-detects-captive-portals/

			if ((Data.IsRunning))
			{
				// A run still flagged as running blocks new runs only within 60 seconds of the
				// stored LastRun. For example, 45 seconds after it, this logs 15 seconds and
				// returns; after 60 seconds a new run proceeds regardless of the flag.
				if ((DateTime.UtcNow - Data.LastRun).TotalSeconds < 60)
				{
					Environment.Log.Info(string.Format("GatherNetworkInformation - Network check appears to be running. Will execute again in at least {0} seconds.", -((DateTime.UtcNow - Data.LastRun).TotalSeconds - 60)));
					return;
				}
			}

			Data.IsRunning = true;
			// Get the captive state
		    CaptiveStates captiveState = GetCaptiveStates();

			Environment.Log.Info($"GatherNetworkInformation - Captive Portal Status: { captiveState}");

		    // Built as a new object instead of changing Data, so the previous values stay
		    // available for the comparisons below.
		    var data = new ConnectivityData
		    {
		        IsIPv6 = false, // Assume no IPv6 support unless we can find it.
		        IsCaptiveNetwork = (captiveState == CaptiveStates.Detected),
		        IsOffline = (captiveState == CaptiveStates.Offline),
		        IsRunning = false
		    };

		    // Detect differences
			if (Data.IsOffline != data.IsOffline)
			{
				Environment.Log.Info($"GatherNetworkInformation - Is Offline: { data.IsOffline}");
                if (data.IsOffline)
					RelayProvider.UpdateNetworkStatus(NetworkStates.GoneOffline);
				else
					RelayProvider.UpdateNetworkStatus(NetworkStates.GoneOnline);

				// Passes true when the machine comes back online and false when it goes offline,
				// matching the call StartAsync makes for the online case.
				Environment.PauseTask<OfflineTask>(!data.IsOffline);
				await Environment.Diagnostics.ProfileAsync("Network.Profile.IsOffline", data.IsOffline);
			}
			if ((Data.IsCaptiveNetwork != data.IsCaptiveNetwork))
			{
				Environment.Log.Info($"GatherNetworkInformation - Captive network: {data.IsCaptiveNetwork}, is IPv6: { data.IsIPv6}");
                RelayProvider.UpdateNetworkInfo(data.IsCaptiveNetwork, data.IsIPv6);
				await Environment.Diagnostics.ProfileAsync("Network.Profile.IsCaptive", data.IsCaptiveNetwork);
			}

			// Update the data:
			data.LastRun = DateTime.UtcNow;
			// Replacing Data also clears IsRunning, so the next call proceeds without waiting for
			// the 60-second window.
			Data = data;
		}

		/// <summary>
		/// Uses the Network List Manager to determine the state of the captive portal.
		/// </summary>
		/// <returns>CaptiveStates.</returns>
		private CaptiveStates GetCaptiveStates()
		{
            // Walks the connected networks one at a time. A hijacked IPv4 or IPv6 property yields
            // Detected. The first unhijacked network with IPv4 internet yields Undetected and ends
            // the walk. Otherwise the result becomes Offline unless Detected was already seen. For
            // example, a hijacked Wi-Fi network followed by a wired link with IPv4 internet ends
            // as Undetected.
            NETWORKLIST.INetwork network = null;
            uint count = 0;
            CaptiveStates captiveState = CaptiveStates.Error;
			Environment.Log.Info("GetCaptiveStates - Testing for the captive portal.");

			var networkList = networkListManager.GetNetworks(NETWORKLIST.NLM_ENUM_NETWORK.NLM_ENUM_NETWORK_CONNECTED);

		    // A null enumerator, like an empty first fetch below, is treated as having no
		    // connection.
		    if (networkList == null)
		    {
		        return CaptiveStates.Offline;
		    }

			networkList.Next(1, out network, ref count);

			if ((network == null) || (count <= 0))
			{
				captiveState = CaptiveStates.Offline;
			}
			else
			{
				while ((network != null) && (count > 0))
				{
					var connectivity = network.GetConnectivity();
					var propertyBag = network as NETWORKLIST.IPropertyBag;

					object value;

					// Check for WebHijack
					propertyBag.RemoteRead("NA_InternetConnectivityV4", out value, null, 0, null);
					var webhijackv4 = ((((uint)value) & NLM_INTERNET_CONNECTIVITY_WEBHIJACK) == NLM_INTERNET_CONNECTIVITY_WEBHIJACK);

					propertyBag.RemoteRead("NA_InternetConnectivityV6", out value, null, 0, null);
					var webhijackv6 = ((((uint)value) & NLM_INTERNET_CONNECTIVITY_WEBHIJACK) == NLM_INTERNET_CONNECTIVITY_WEBHIJACK);

					// Each network COM object is released once its properties are read, before the
					// next Next call overwrites the reference.
					if (Marshal.IsComObject(network)) Marshal.ReleaseComObject(network);

					if (webhijackv4 || webhijackv6)
					{
						captiveState = CaptiveStates.Detected;
					}
					else if ((connectivity & NETWORKLIST.NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_INTERNET) == NETWORKLIST.NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_INTERNET)
					{
						captiveState = CaptiveStates.Undetected;
						break;//We have Internet.
					}
					else if (captiveState != CaptiveStates.Detected)
					{
						captiveState = CaptiveStates.Offline;
					}

					networkList.Next(1, out network, ref count);
				}
			}

			// The enumerator is released on every path except the early null-list return above.
			if (Marshal.IsComObject(networkList)) Marshal.ReleaseComObject(networkList);
			return captiveState;
		}

		private void PrintNetworkInfo()
		{
			// Runs netsh to list wireless interfaces for logging only. Any failure is logged and
			// not rethrown, so the connectivity checks that follow still run.
			try
			{
				Process p = new Process();
				p.StartInfo.FileName = System.Environment.SystemDirectory + "\\Netsh.exe";
				p.StartInfo.Arguments = "wlan show int";
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.RedirectStandardOutput = true;
				p.StartInfo.CreateNoWindow = true;
				p.Start();

				// Takes the first output line that mentions SSID but not BSSID and keeps the text
				// after its last colon. For example, "    SSID : Home" gives " Home", leading
				// space included. If no such line exists, SSID is null.
				var SSID = p.StandardOutput.ReadToEnd().Split(new[] { System.Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Where(l => l.Contains("SSID") && !l.Contains("BSSID")).FirstOrDefault()?.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
				if (SSID == null)
				{
					Environment.Log.Info("PrintNetworkInfo - Could not detect WiFi Network");
				}
				else
				{
					Environment.Log.Info("PrintNetworkInfo - Connected to: " + SSID);
				}
			}
			catch (Exception e)
			{
				Environment.Log.Error($"PrintNetworkInfo - Caught Exception: {e}");
			}
		}
		
		/// <summary>
		/// Collects the unicast addresses of every interface in NetworkInterfaces as strings and
		/// sorts them, so the comparison below does not depend on adapter order. The array is
		/// replaced only when its count or contents differ.
		/// </summary>
		private void PropagateIPAddresses()
		{
			var addresses = new List<string>();
			foreach (NetworkInterface adapter in NetworkInterfaces)
			{
				IPInterfaceProperties adapterProperties = adapter.GetIPProperties();
				foreach (UnicastIPAddressInformation unicastAddress in adapterProperties.UnicastAddresses)
				{
					Environment.Log.Info($"PropagateIPAddresses - {adapter.Name}: Discovered IP: {unicastAddress.Address}");
					addresses.Add(unicastAddress.Address.ToString());
				}
			}
			addresses.Sort();
			if ((NetworkAddresses == null) || (NetworkAddresses.Count() != addresses.Count) || !NetworkAddresses.SequenceEqual(addresses))
			{
				NetworkAddresses = addresses.ToArray();
			}
		}

		private void DetectDifferences()
		{
			// Compares the current interface list with the stored snapshot, stores the current
			// list, then refreshes the address list.
			var currentNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
			if (NetworkInterfaces == null)
			{
				Environment.Log.Debug("DetectDifferences - Got called with no previous interfaces. Initializing it now.");
				NetworkInterfaces = currentNetworkInterfaces;
				// Propagate data:
				PropagateIPAddresses();
			}
			else
			{
				// This aliases the previous snapshot array. Each matched entry is set to null, so
				// any entry still non-null after the loop is an interface that disappeared.
				var removedInterfaces = NetworkInterfaces;
				foreach (var newInterface in currentNetworkInterfaces)
				{
					var newInterfaceMatch = false;
					for (var index = 0; index < removedInterfaces.Length; index++)
					{
						// Interfaces are matched by Id. A changed OperationalStatus is only logged
						// and is not reported to the relay.
						if (newInterface.Id == removedInterfaces[index]?.Id)
						{
							newInterfaceMatch = true;
							if (newInterface.OperationalStatus != removedInterfaces[index].OperationalStatus)
							{
								Environment.Log.Info($"DetectDifferences - {newInterface.Name}: New Operational Status: {newInterface.OperationalStatus}");
							}
							removedInterfaces[index] = null;
							break;
						}
					}
					if (!newInterfaceMatch)
					{
						Environment.Log.Info("DetectDifferences - Interface " + newInterface.Name + " has been Added");
						// One NetworkChanged update is sent for each added or removed interface,
						// so two new adapters send two updates.
						RelayProvider.UpdateNetworkStatus(NetworkStates.NetworkChanged);
					}
				}
				for (var index = 0; index < removedInterfaces.Length; index++)
				{
					if (removedInterfaces[index] != null)
					{
						Environment.Log.Info("DetectDifferences - Interface " + removedInterfaces[index].Name + " has been Removed");
						RelayProvider.UpdateNetworkStatus(NetworkStates.NetworkChanged);
					}
				}
				NetworkInterfaces = currentNetworkInterfaces;
				// Propagate data:
				PropagateIPAddresses();
			}
		}
		
		/// <summary>
		/// As an async void event handler, it can only surface exceptions through this try/catch.
		/// Unlike the availability handler, it also logs the SSID and diffs the interfaces.
		/// </summary>
		private async void HandleNetworkAddressChanged(object s, EventArgs e)
		{
			try
			{
				Environment.Log.Info("HandleNetworkAddressChanged - Gathering data.");
				PrintNetworkInfo();
				DetectDifferences();
				await GatherNetworkInformationAsync();
			}
			catch (Exception ex)
			{
				Environment.Log.Error("HandleNetworkAddressChangedAsync - Caught Exception!", ex);
			}
		}

		private async void HandleNetworkAvailabilityChanged(object s, NetworkAvailabilityEventArgs e)
		{
			try
			{
				Environment.Log.Info($"HandleNetworkAvailabilityChanged - Availability: { e.IsAvailable}");
				await GatherNetworkInformationAsync();
			}
			catch (Exception ex)
			{
				Environment.Log.Error("HandleNetworkAvailabilityChanged - Error: ", ex);
			}
		}
	}
}

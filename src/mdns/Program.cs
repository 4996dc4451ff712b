/*
 * Runs as a long-lived process that advertises LXI services over mDNS and records LAN status in
 * the registry. Main first loads identity through WebSiteCustomization, and a recognized reset
 * switch performs that one action and exits. Otherwise it may subscribe to LAN status changes,
 * takes the HiSLIP port from the registry, and registers services. It also forwards later port
 * changes over late-bound COM while a process named 835x is running. It then blocks on a named
 * mutex, polling LAN status once a second when the LXI flag is off, and unregisters services when
 * the wait ends.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using Keysight.Ccl.Api.Lxi;

using System.Net;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;
using Keysight.Ccl.Api.SystemManagement;

using WebSite;

namespace mdns {
	static class Program {
		/// <summary>
		/// Records that identify mode was entered, so the off state is sent only once when the
		/// status returns to NoFault.
		/// </summary>
		static bool b_identify = false;

		/// <summary>
		/// Pushes the mediator's port into the COM object created from the ProgID, but only while a
		/// process named 835x is running. GetTypeFromProgID throws if the ProgID is not registered,
		/// and the catch swallows that. Both COM references are released after use.
		/// </summary>
		private static void SetHislipPortOnPNA() {
			// Set the port
			try { 
				int hislip_port_number = MdnsMediator.Instance.HISlipPortNumber;
				Process[] processes = Process.GetProcessesByName("835x");
				if (processes.Length > 0) {
					Type type = Type.GetTypeFromProgID("Agilentpna835x.Application", true);
					object application = Activator.CreateInstance(type);
					object iocfg = application.GetType().InvokeMember("IOConfiguration", BindingFlags.GetProperty, null, application, null);
					iocfg.GetType().InvokeMember("HiSLIPPort", BindingFlags.SetProperty, null, iocfg, new object[] { hislip_port_number });
					Marshal.ReleaseComObject(iocfg);
					Marshal.ReleaseComObject(application);
				}
			} catch (Exception) { }
		}

		private static void HiSlipPortChanged(object sender, EventArgs e) {
			SetHislipPortOnPNA();
		}

		/// <summary>
		/// Returns false only when UseCCLForLanStatus exists and equals 0. A missing value returns
		/// null, so the cast throws and the method falls through to true. CreateSubKey also creates
		/// the LXI key if it is absent.
		/// </summary>
		private static bool useLXI() {
			try {
				using (RegistryKey key = Registry.LocalMachine) {
					using (RegistryKey subkey = key.CreateSubKey(@"Software\Keysight\Network Analyzer\LXI")) {
						if (subkey != null) {
							if ((int)(subkey.GetValue("UseCCLForLanStatus")) == 0) {
								return false;
							}
							return true;
						}
					}
				}
			} catch (Exception ) { }
			return true;
		}

		/// <summary>
		/// 4880 is kept if the key is missing or the value is not an int, because the failed cast
		/// is caught before the assignment.
		/// </summary>
		private static void UpdateHiSlipPortFromPNA() {
			// default
			int hislip_port_number = 4880;

			// Use PNA value if it exists
			try {
				using (RegistryKey key = Registry.LocalMachine) {
					using (RegistryKey subkey = key.OpenSubKey(@"Software\Keysight\Network Analyzer\Server Port Numbers", true)) {
						if (subkey != null) {
							hislip_port_number = (int) subkey.GetValue("HiSlip Server");
						}
					}
				}
			} catch (Exception ) { }
			MdnsMediator.Instance.HISlipPortNumber = hislip_port_number;
		}

		/// <summary>
		/// A fault state is written only when the LXI flag is off and no network is available.
		/// Otherwise the current status and the addresses from NetworkConfiguration are stored
		/// under the LXI key.
		/// </summary>
		private static void SetLANStatus() {
			try {
				bool available = useLXI() || System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
				using (RegistryKey key = Registry.LocalMachine) {
					using (RegistryKey subkey = key.CreateSubKey(@"Software\Keysight\Network Analyzer\LXI")) {
						if (subkey != null) {
							if (available) {
								string lanStatus = LanStatusManager.CurrentLanStatus.ToString();
								subkey.SetValue("LANStatus", lanStatus);

								NetworkConfiguration networkConfiguration = new NetworkConfiguration();
								networkConfiguration.Retrieve();
								subkey.SetValue("IPAddress", networkConfiguration.IPAddress);
								subkey.SetValue("Ipv6LocalAddress", networkConfiguration.Ipv6LocalAddress);
								subkey.SetValue("HostName", networkConfiguration.HostName);
								subkey.SetValue("MacAddress", networkConfiguration.MacAddress);
							} else {
								subkey.SetValue("LANStatus", "Fault");
								subkey.SetValue("IPaddress", "0.0.0.0");
								subkey.SetValue("Ipv6LocalAddress", "");
								subkey.SetValue("HostName", System.Net.Dns.GetHostName());
							}
						}
					}
				}
			} catch (Exception) { }
		}

		/// <summary>
		/// Uses the same late-bound COM pattern as the port setter and toggles the identify state
		/// only while a process named 835x runs.
		/// </summary>
		private static void SetLxiIdentifyStateOnPNA(bool state) {
			try {
				Process[] processes = Process.GetProcessesByName("835x");
				if (processes.Length > 0) {
					Type type = Type.GetTypeFromProgID("Agilentpna835x.Application", true);
					object application = Activator.CreateInstance(type);
					application.GetType().InvokeMember("LXIDeviceIDState", BindingFlags.SetProperty, null, application, new object[] { state });
					Marshal.ReleaseComObject(application);
				}
			} catch (Exception) { }
		}

		/// <summary>
		/// Called both by LAN status notifications and by the polling loop in Main. It refreshes
		/// the registry first, then skips identify handling under the same no-LXI, no-network
		/// condition that SetLANStatus treats as a fault.
		/// </summary>
		private static void LanStatusManager_LanStatusChanged() {
			try {
				SetLANStatus();

				if (!useLXI() && !System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) {
					return;
				}

				// Update Identify status
				if (LanStatusManager.CurrentLanStatus == LanStatus.Identify) {
					b_identify = true;
					// This checks for FP supported and the return may be ignored
					try {
						SetLxiIdentifyStateOnPNA(true);
					} catch (Exception) { }
				} else if (LanStatusManager.CurrentLanStatus == LanStatus.NoFault) {
					if (b_identify) {
						b_identify = false;
						try {
							SetLxiIdentifyStateOnPNA(false);
						} catch (Exception) { }
					}
				}
			} catch (Exception) { }
		}

		[STAThread]
		static void Main(string[] args) {

            try {
				// Do all registry read and set the Code for LXI Data Manager
				WebSiteCustomization Web = new WebSiteCustomization();
				Web.Initialize();

				// Check for special modes
				if (0 < args.Length) {
					foreach (string item in args) {
						string cmnd = item.ToUpper();
						if (cmnd == "-DESC_RESET" || cmnd == "/DESC_RESET") {
							Web.DoResetDescription();
							return;
						} else if (cmnd == "-FACTORY" || cmnd == "/FACTORY") {
							Web.DoFactoryReset();
							return;
						} else if (cmnd == "-LXIRESET" || cmnd == "/LXIRESET") { 
							Web.DoLxiReset();
							return;
						}
					}
				}

				// Update initial LAN connection
				if (useLXI()) {
					SetLANStatus();
					LanStatusManager.AddLanStatusNotifications(LanStatusManager_LanStatusChanged);
				}
				// Runs before registration, so the mediator already holds the registry port when
				// services are registered.
				UpdateHiSlipPortFromPNA();

				// Register services
				MdnsMediator.Instance.RegisterLxiServicesAsync(MdnsServiceTypes.dnssd | MdnsServiceTypes.finger | MdnsServiceTypes.hislip | MdnsServiceTypes.vxi11 | MdnsServiceTypes.http | MdnsServiceTypes.https);
				MdnsMediator.Instance.MdnsHISlipPortNumberChanged += new EventHandler(HiSlipPortChanged);

				// Wait forever
				try {
					// The loop calls the LAN handler each time WaitOne times out and ends once the
					// named mutex is acquired or abandoned. With the LXI flag on, the timeout is
					// infinite, so no polling happens.
					Mutex m = new Mutex(false, "MDNS Block");
					int mutex_timeout = 1000;
					if (useLXI()) {
						 mutex_timeout = Timeout.Infinite;
					}

					while (!m.WaitOne(mutex_timeout)) {
						LanStatusManager_LanStatusChanged();
					};
				} catch (AbandonedMutexException) { }

				// A new delegate for the same static method compares equal, so this removes the
				// handler added above.
				MdnsMediator.Instance.MdnsHISlipPortNumberChanged -= new EventHandler(HiSlipPortChanged);

				// Cleanup
				MdnsMediator.Instance.UnregisterLxiServicesAsync();
				MdnsMediator.Instance.Dispose();

			} catch (Exception) { }
		}
	}
}

// Stand-in for the vendor's connectivity library (Keysight.Ccl.Api.Lxi.MdnsMediator): no served mDNS
// package loads on net48, so this keeps what is registered and prints a line for each service.
using System;
using System.Collections.Generic;

namespace Keysight.Ccl.Api.Lxi {
	[Flags]
	public enum MdnsServiceTypes {
		dnssd = 1,
		finger = 2,
		hislip = 4,
		vxi11 = 8,
		http = 16,
		https = 32
	}

	public class MdnsMediator : IDisposable {
		private static readonly MdnsMediator m_instance = new MdnsMediator();
		private readonly List<MdnsServiceTypes> m_registered = new List<MdnsServiceTypes>();
		private int m_hislip_port;
		private bool m_port_set = false;

		public static MdnsMediator Instance {
			get { return m_instance; }
		}

		public event EventHandler MdnsHISlipPortNumberChanged;

		public int HISlipPortNumber {
			get { return m_hislip_port; }
			set {
				bool changed = m_port_set && m_hislip_port != value;
				m_hislip_port = value;
				m_port_set = true;
				if (changed) {
					MdnsHISlipPortNumberChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		private string Describe(MdnsServiceTypes service) {
			return service == MdnsServiceTypes.hislip ? "hislip port " + m_hislip_port : service.ToString();
		}

		public void RegisterLxiServicesAsync(MdnsServiceTypes services) {
			foreach (MdnsServiceTypes service in Enum.GetValues(typeof(MdnsServiceTypes))) {
				if ((services & service) != 0 && !m_registered.Contains(service)) {
					m_registered.Add(service);
					Console.WriteLine("mdns: registered " + Describe(service));
				}
			}
		}

		public void UnregisterLxiServicesAsync() {
			foreach (MdnsServiceTypes service in m_registered) {
				Console.WriteLine("mdns: unregistered " + Describe(service));
			}
			m_registered.Clear();
		}

		public void Dispose() {
			UnregisterLxiServicesAsync();
		}
	}
}

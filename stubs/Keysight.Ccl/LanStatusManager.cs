// Stand-in for the vendor's connectivity library (Keysight.Ccl.Api.Lxi LAN status): only the
// members mdns calls. The status follows this machine's network availability; a set stands in
// for the LXI web page's Identify.
using System;
using System.Net.NetworkInformation;

namespace Keysight.Ccl.Api.Lxi {
	public enum LanStatus {
		NoFault,
		Fault,
		Identify
	}

	public static class LanStatusManager {
		private static LanStatus m_status = NetworkInterface.GetIsNetworkAvailable() ? LanStatus.NoFault : LanStatus.Fault;
		private static Action m_handlers;

		static LanStatusManager() {
			NetworkChange.NetworkAvailabilityChanged += (sender, e) => CurrentLanStatus = e.IsAvailable ? LanStatus.NoFault : LanStatus.Fault;
		}

		public static LanStatus CurrentLanStatus {
			get { return m_status; }
			set {
				if (m_status != value) {
					m_status = value;
					m_handlers?.Invoke();
				}
			}
		}

		public static void AddLanStatusNotifications(Action handler) {
			m_handlers += handler;
		}
	}
}

// Stand-in for the vendor's connectivity library (Keysight.Ccl.Api.SystemManagement): only the
// members mdns calls, read from this machine's first operational interface that is not loopback.
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Keysight.Ccl.Api.SystemManagement {
	public class NetworkConfiguration {
		public string IPAddress { get; private set; } = "";
		public string Ipv6LocalAddress { get; private set; } = "";
		public string HostName { get; private set; } = "";
		public string MacAddress { get; private set; } = "";

		public void Retrieve() {
			HostName = Dns.GetHostName();
			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
				if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) {
					continue;
				}
				MacAddress = BitConverter.ToString(nic.GetPhysicalAddress().GetAddressBytes());
				foreach (UnicastIPAddressInformation info in nic.GetIPProperties().UnicastAddresses) {
					if (info.Address.AddressFamily == AddressFamily.InterNetwork && IPAddress == "") {
						IPAddress = info.Address.ToString();
					} else if (info.Address.IsIPv6LinkLocal && Ipv6LocalAddress == "") {
						Ipv6LocalAddress = info.Address.ToString();
					}
				}
				return;
			}
		}
	}
}

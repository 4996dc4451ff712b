// Stand-in for the analyzer application (process 835x) and the holder of the "MDNS Block" mutex:
// Mono shares no named mutex between processes and has no COM, so this holds the mutex and runs
// mdns in its own process. Each line read is a LanStatus name or a HiSLIP port; an empty line or
// the end of input releases the mutex and waits for mdns to end.
using System;
using System.Reflection;
using System.Threading;
using Keysight.Ccl.Api.Lxi;

namespace Analyzer {
	static class Program {
		static void Main(string[] args) {
			using (Mutex block = new Mutex(true, "MDNS Block")) {
				Thread mdns = new Thread(() => Assembly.Load("mdns").EntryPoint.Invoke(null, new object[] { args }));
				mdns.Start();

				string line;
				while (!string.IsNullOrEmpty(line = Console.ReadLine())) {
					LanStatus status;
					int port;
					if (int.TryParse(line, out port)) {
						MdnsMediator.Instance.HISlipPortNumber = port;
					} else if (Enum.TryParse(line, true, out status)) {
						LanStatusManager.CurrentLanStatus = status;
					}
				}
				block.ReleaseMutex();
				mdns.Join();
			}
		}
	}
}

/*
 * Tests mdns by running its entry point against registry values written here under
 * HKLM\Software\Keysight\Network Analyzer, then checking what it produced: Web.Config, the
 * LxiDataManager values, the LXI registry values and the lines it printed. Most tests invoke the
 * entry point on a thread in this process; the last one starts mdns.exe under mono. WhileRunning
 * holds the "MDNS Block" mutex from another thread so that mdns is still running while a check
 * looks at its output. The constructor gives each test a new current folder and deletes the
 * Keysight registry subtree, so one test's values do not reach the next.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using Keysight.Ccl.Api.Lxi;
using Keysight.Ccl.Api.SystemManagement;
using Microsoft.Win32;
using Xunit;

namespace Tests {
	/// <summary>
	/// Runs mdns's own entry point on registry values written here. Mono keeps HKLM under
	/// MONO_REGISTRY_PATH, set to a temporary folder before the first registry use.
	/// </summary>
	public class MdnsTests {
		/// <summary>
		/// Ends in a backslash so that subkey names append directly, as in Vna + "LXI".
		/// </summary>
		const string Vna = @"Software\Keysight\Network Analyzer\";
		/// <summary>
		/// Unique to each test run; it holds the registry folder and one folder per test instance.
		/// </summary>
		static readonly string m_root = Path.Combine(Path.GetTempPath(), "mdns-tests-" + Guid.NewGuid());
		static readonly MethodInfo m_main = Assembly.Load("mdns").EntryPoint;
		static readonly string m_web_config = Path.Combine(@"C:\ProgramData\Keysight\Network Analyzer\LXI", "Web.Config");

		/// <summary>
		/// Runs before any test instance is created, so the variable is set before the constructor
		/// first touches Registry.
		/// </summary>
		static MdnsTests() {
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(m_root, "reg"));
		}

		public MdnsTests() {
			Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(m_root, Guid.NewGuid().ToString())).FullName;
			// The false argument means a missing subtree is not an error.
			Registry.LocalMachine.DeleteSubKeyTree(@"Software\Keysight", false);
		}

		/// <summary>
		/// names_values alternates name and value, so ("LXI", "Model", "N5222B-201") writes Model
		/// under ...\LXI; an odd count indexes past the end and throws. An int such as 5025 is
		/// stored as a DWORD.
		/// </summary>
		static void SetValues(string subkey, params object[] names_values) {
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Vna + subkey)) {
				for (int i = 0; i < names_values.Length; i += 2) {
					key.SetValue((string)names_values[i], names_values[i + 1]);
				}
			}
		}

		static object Lxi(string name) {
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Vna + "LXI")) {
				// Null when either the LXI key or the value is missing;
				// WithoutCclTheLanStatusIsPolled relies on this.
				return key == null ? null : key.GetValue(name);
			}
		}

		static void SetIdentity() {
			SetValues("CurrentVersion", "idn_string", "Keysight Technologies,N5222B,MY1234,A.17.20", "instrument_type", "PNA-X",
				"top_banner", "Microwave Banner", "image_file", "n5222b.png", "usb_prod_id", "4660", "ext_functions", "HISLIP");
		}

		/// <summary>
		/// Polls up to 100 times at 50 ms, about 5 s, then asserts once more, so a condition that
		/// never comes true fails the test.
		/// </summary>
		static void WaitFor(Func<bool> condition) {
			for (int i = 0; i < 100 && !condition(); i++) {
				Thread.Sleep(50);
			}
			Assert.True(condition());
		}

		/// <summary>
		/// Runs Main on a thread that ends with it, so the mutex that Main takes is abandoned, not
		/// kept; returns what it printed.
		/// </summary>
		static string Run(params string[] args) {
			StringWriter output = new StringWriter();
			// Redirects the console for the whole process, so everything Main prints lands in
			// output.
			Console.SetOut(output);
			Thread mdns = new Thread(() => m_main.Invoke(null, new object[] { args }));
			mdns.Start();
			mdns.Join();
			return output.ToString();
		}

		/// <summary>
		/// Holds "MDNS Block" as the analyzer application does while Main runs and check looks at
		/// what it printed so far; then releases it and returns all it printed.
		/// </summary>
		static string WhileRunning(Action<StringWriter> check) {
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			// held makes mdns start only after the holder owns the mutex; release keeps the mutex
			// held until check has finished.
			ManualResetEvent held = new ManualResetEvent(false);
			ManualResetEvent release = new ManualResetEvent(false);
			Thread holder = new Thread(() => {
				using (Mutex block = new Mutex(false, "MDNS Block")) {
					try {
						// A thread left by Run can end while holding the mutex; WaitOne then
						// throws AbandonedMutexException but still grants ownership, so the
						// exception is ignored.
						block.WaitOne();
					} catch (AbandonedMutexException) { }
					held.Set();
					release.WaitOne();
					// Must run on the thread that acquired the mutex, which is why release is
					// signalled instead of releasing from the test thread.
					block.ReleaseMutex();
				}
			});
			holder.Start();
			held.WaitOne();
			Thread mdns = new Thread(() => m_main.Invoke(null, new object[] { new string[0] }));
			mdns.Start();
			try {
				// https is the highest flag and the stub registers services in flag order, so its
				// line means every service is registered.
				WaitFor(() => output.ToString().Contains("registered https"));
				check(output);
			} finally {
				// Runs even when check fails, so neither thread stays blocked; mdns must then end
				// within 10 s.
				release.Set();
				Assert.True(mdns.Join(10000));
				holder.Join();
			}
			return output.ToString();
		}

		[Fact]
		public void StartPublishesIdentityToWebConfigAndDataManager() {
			SetIdentity();
			// The LXI Model value replaces the idn_string model, N5222B, in both InstrumentName
			// and ModelName.
			SetValues("LXI", "Model", "N5222B-201");

			Run();

			string web = File.ReadAllText(m_web_config);
			Assert.Contains("\"lxi:HeaderName\" value = \"Microwave Banner\"", web);
			Assert.Contains("\"lxi:InstrumentName\" value = \"N5222B-201\"", web);
			Assert.Contains("\"lxi:InstrumentImagePath\" value = \"~/Images/n5222b.png\"", web);
			Assert.Contains("\"Url\":\"http://www.vendor.example/support/N5222B-201\"", web);
			LxiDataManager ldm = LxiDataManager.Instance;
			Assert.Equal(new object[] { "Keysight", "N5222B-201", "MY1234", "A.17.20", "PNA-X", 4660, "HISLIP" },
				new object[] { ldm.Manufacturer, ldm.ModelName, ldm.SerialNumber, ldm.FirmwareRevision, ldm.InstrumentType, ldm.UsbModelCode, ldm.LxiExtensions });
		}

		[Fact]
		public void StartReportsLanStatusAndAddresses() {
			WhileRunning(output => {
				NetworkConfiguration found = new NetworkConfiguration();
				found.Retrieve();
				Assert.Equal(new object[] { LanStatusManager.CurrentLanStatus.ToString(), found.IPAddress, found.Ipv6LocalAddress, found.HostName, found.MacAddress },
					new object[] { Lxi("LANStatus"), Lxi("IPAddress"), Lxi("Ipv6LocalAddress"), Lxi("HostName"), Lxi("MacAddress") });
			});
		}

		[Fact]
		public void ServicesAdvertisedWithHiSlipPortUntilTheMutexIsReleased() {
			// With no value here, AbsentOrBadValuesKeepTheDefaults expects port 4880.
			SetValues("Server Port Numbers", "HiSlip Server", 5025);

			string all = WhileRunning(output => Assert.DoesNotContain("unregistered", output.ToString()));

			foreach (string service in new[] { "dnssd", "finger", "hislip port 5025", "vxi11", "http", "https" }) {
				Assert.Contains("mdns: registered " + service + Environment.NewLine, all);
				Assert.Contains("mdns: unregistered " + service + Environment.NewLine, all);
			}
		}

		[Fact]
		public void LanStatusChangesAreWrittenAgain() {
			WhileRunning(output => {
				// Asserted without waiting, so the LAN status handler must write the registry on
				// this thread before the setter returns.
				LanStatusManager.CurrentLanStatus = LanStatus.Identify;
				Assert.Equal("Identify", Lxi("LANStatus"));
				LanStatusManager.CurrentLanStatus = LanStatus.NoFault;
				Assert.Equal("NoFault", Lxi("LANStatus"));
			});
		}

		[Fact]
		public void WithoutCclTheLanStatusIsPolled() {
			SetValues("LXI", "UseCCLForLanStatus", 0);

			WhileRunning(output => {
				// With UseCCLForLanStatus set to 0, LANStatus is not written at start but only
				// later, by polling.
				Assert.Null(Lxi("LANStatus"));
				WaitFor(() => Lxi("LANStatus") != null);
			});

			string expected = NetworkInterface.GetIsNetworkAvailable() ? LanStatusManager.CurrentLanStatus.ToString() : "Fault";
			Assert.Equal(expected, Lxi("LANStatus"));
			Assert.Equal(Dns.GetHostName(), Lxi("HostName"));
		}

		[Fact]
		public void DescResetBuildsTheDescriptionFromTheIdentity() {
			SetIdentity();

			Run("/desc_reset");

			// Built as manufacturer, idn_string model, instrument_type, " - ", then serial.
			Assert.Equal("Keysight N5222B PNA-X - MY1234", LxiDataManager.Instance.Description);
		}

		[Fact]
		public void FactoryResetComesAfterTheIdentityIsPublished() {
			SetIdentity();

			Run("-FACTORY");

			// An empty ModelName shows the reset ran after the identity was written; in the other
			// order N5222B would remain.
			Assert.Equal("", LxiDataManager.Instance.ModelName);
		}

		[Fact]
		public void LxiResetResetsTheDescriptionAndKeepsTheIdentity() {
			SetIdentity();
			LxiDataManager.Instance.Description = "Bench 3";

			Run("-LXIRESET");

			Assert.Equal("", LxiDataManager.Instance.Description);
			// No LXI Model value is set, so the model comes from idn_string.
			Assert.Equal("N5222B", LxiDataManager.Instance.ModelName);
		}

		/// <summary>
		/// A new process, so that the identity fields start from their defaults.
		/// </summary>
		[Fact]
		public void AbsentOrBadValuesKeepTheDefaults() {
			// Only two idn_string fields, so serial and firmware fall back to "0"; "abc" is not a
			// number, so the USB code becomes 0; instrument_type is absent, so "PNA" is used.
			SetValues("CurrentVersion", "idn_string", "Acme,M1", "usb_prod_id", "abc");

			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mdns.exe") + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			string output;
			using (Process mdns = Process.Start(start)) {
				// Reading all output before WaitForExit keeps a full output pipe from blocking the
				// child.
				output = mdns.StandardOutput.ReadToEnd();
				mdns.WaitForExit();
			}

			Assert.Contains("mdns: registered hislip port 4880", output);
			string web = File.ReadAllText(m_web_config);
			Assert.Contains("\"lxi:HeaderName\" value = \"VNA Network Analyzer\"", web);
			Assert.Contains("\"lxi:InstrumentImagePath\" value = \"~/Images/N5242A_6.png\"", web);
			// The child inherits this test's current folder, so its LxiData.txt is read here.
			string data = File.ReadAllText("LxiData.txt");
			foreach (string line in new[] { "Manufacturer=Acme", "ModelName=M1", "SerialNumber=0", "FirmwareRevision=0", "InstrumentType=PNA", "UsbModelCode=0" }) {
				Assert.Contains(line + Environment.NewLine, data);
			}
		}
	}
}

// Stand-in for the vendor's connectivity library (Keysight.Ccl.Api.Lxi.LxiDataManager): only the
// members mdns calls. Values are kept as "Name=Value" lines in LxiData.txt in the current folder.
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Keysight.Ccl.Api.Lxi {
	public class LxiDataManager {
		private static LxiDataManager m_instance;
		private readonly string m_path = Path.GetFullPath("LxiData.txt");
		private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

		public static LxiDataManager Instance {
			get {
				if (m_instance == null) {
					m_instance = new LxiDataManager();
				}
				return m_instance;
			}
		}

		private LxiDataManager() {
			if (File.Exists(m_path)) {
				foreach (string line in File.ReadAllLines(m_path)) {
					int eq = line.IndexOf('=');
					if (0 < eq) {
						m_values[line.Substring(0, eq)] = line.Substring(eq + 1);
					}
				}
			}
		}

		private string Get(string name) {
			string value;
			return m_values.TryGetValue(name, out value) ? value : "";
		}

		private void Set(string name, object value) {
			m_values[name] = System.Convert.ToString(value, CultureInfo.InvariantCulture);
			Save();
		}

		private void Save() {
			List<string> lines = new List<string>();
			foreach (KeyValuePair<string, string> pair in m_values) {
				lines.Add(pair.Key + "=" + pair.Value);
			}
			File.WriteAllLines(m_path, lines);
		}

		private bool GetBool(string name) {
			return Get(name) == bool.TrueString;
		}

		public string Description { get { return Get("Description"); } set { Set("Description", value); } }
		public string FirmwareRevision { get { return Get("FirmwareRevision"); } set { Set("FirmwareRevision", value); } }
		public string InstrumentType { get { return Get("InstrumentType"); } set { Set("InstrumentType", value); } }
		public string LxiClass { get { return Get("LxiClass"); } set { Set("LxiClass", value); } }
		public string LxiExtensions { get { return Get("LxiExtensions"); } set { Set("LxiExtensions", value); } }
		public string LxiVersion { get { return Get("LxiVersion"); } set { Set("LxiVersion", value); } }
		public string Manufacturer { get { return Get("Manufacturer"); } set { Set("Manufacturer", value); } }
		public string ModelName { get { return Get("ModelName"); } set { Set("ModelName", value); } }
		public string SerialNumber { get { return Get("SerialNumber"); } set { Set("SerialNumber", value); } }
		public bool IsInstrument { get { return GetBool("IsInstrument"); } set { Set("IsInstrument", value); } }
		public bool IsLxiCompliant { get { return GetBool("IsLxiCompliant"); } set { Set("IsLxiCompliant", value); } }
		public bool SupportsGpib { get { return GetBool("SupportsGpib"); } set { Set("SupportsGpib", value); } }
		public bool SupportsScpi { get { return GetBool("SupportsScpi"); } set { Set("SupportsScpi", value); } }
		public bool SupportsUsb { get { return GetBool("SupportsUsb"); } set { Set("SupportsUsb", value); } }

		public double LxiVersionNumber {
			get {
				double value;
				return double.TryParse(Get("LxiVersionNumber"), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
			}
			set { Set("LxiVersionNumber", value); }
		}

		public int UsbModelCode {
			get {
				int value;
				return int.TryParse(Get("UsbModelCode"), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
			}
			set { Set("UsbModelCode", value); }
		}

		/// <summary>
		/// Every value back to its default.
		/// </summary>
		public void DoFactoryDefaultsReset() {
			m_values.Clear();
			Save();
		}

		/// <summary>
		/// LAN configuration reset: of the values held here only the Description is LAN-side.
		/// </summary>
		public void DoLciReset() {
			m_values.Remove("Description");
			Save();
		}
	}
}

/*
 * Reads instrument identity from the local machine registry into static fields and publishes it in
 * two forms: an appSettings fragment written under the ProgramData LXI folder, and properties on
 * the LxiDataManager singleton. Any value that is missing or unreadable keeps its built-in
 * default. Initialize runs the registry step first because both outputs read the fields it fills.
 * The other public methods act only on the singleton and swallow any exception it raises.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Keysight.Ccl.Api.Lxi;
using Keysight.Ccl.Api.SystemManagement;

namespace WebSite {
	class WebSiteCustomization {
		/// <summary>
		/// These static defaults are overwritten one at a time by GetVNAInfoFromRegistry, and any
		/// value it cannot read keeps the default shown here.
		/// </summary>
		static string m_ext_functions = "";
		static string m_idn_string = "Keysight Technologies,VNA_SIM,0000000000,Z.00.00.00";
		static string m_image_file = "N5242A_6.png";
		static string m_instrument_type = "PNA";
		static string m_top_banner = "VNA Network Analyzer";
		static int m_usb_prod_id = 0;

		/// <summary>
		/// These identity fields are derived by splitting the idn string, and each keeps its
		/// default when the string has too few fields.
		/// </summary>
		static string m_Manufacturer = "Keysight";
		static string m_ModelName = "VNA";
		static string m_SerialNumber = "0";
		static string m_FirmwareRevision = "0";

		private const string m_ProgData_LXI_dir = @"C:\ProgramData\Keysight\Network Analyzer\LXI";

        /// <summary>
        /// A missing subkey leaves key null and a missing value makes GetValue return null, so
        /// either case throws from the ToString call. The exception is rethrown, and callers catch
        /// it to keep their defaults.
        /// </summary>
        private static string GetVNAInfoFromRegistry_String(string subkey, string value_name) {
			string ret = "";
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subkey)) {
				try {
					ret = key.GetValue(value_name).ToString();
				} catch (Exception e) {
					throw e;
				}
			}
			return ret;
        }

        /// <summary>
        /// Each read sits in its own try, so one missing value does not stop the reads after it.
        /// </summary>
        private static void GetVNAInfoFromRegistry() {
			try { 
				m_ext_functions = GetVNAInfoFromRegistry_String(@"Software\Keysight\Network Analyzer\CurrentVersion", "ext_functions");
            } catch (Exception) { }
            try { 
				m_idn_string = GetVNAInfoFromRegistry_String(@"Software\Keysight\Network Analyzer\CurrentVersion", "idn_string");
			} catch (Exception) { }
			try { 
				m_image_file = GetVNAInfoFromRegistry_String(@"Software\Keysight\Network Analyzer\CurrentVersion", "image_file");
			} catch (Exception) { }
			try { 
				m_instrument_type = GetVNAInfoFromRegistry_String(@"Software\Keysight\Network Analyzer\CurrentVersion", "instrument_type");
			} catch (Exception) { }
			try { 
				m_top_banner = GetVNAInfoFromRegistry_String(@"Software\Keysight\Network Analyzer\CurrentVersion", "top_banner");
			} catch (Exception) { }
			try { 
				// A missing or non-numeric value throws from int.Parse and leaves the product id
				// at 0.
				m_usb_prod_id = int.Parse(GetVNAInfoFromRegistry_String(@"Software\Keysight\Network Analyzer\CurrentVersion", "usb_prod_id"));
			} catch (Exception) { }

			// The comma fields map in order to manufacturer, model, serial and firmware. For
			// example, "A,B,C" sets the first three and leaves firmware at "0", and any fields
			// past the fourth are ignored. An empty idn string skips this whole block, keeping all
			// four defaults.
			if (!string.IsNullOrEmpty(m_idn_string)) {
				string[] split = m_idn_string.Split(',');
				if (0 < split.Length) {
					m_Manufacturer = split[0];
				}
				if (1 < split.Length) {
					m_ModelName = split[1];
				}
				if (2 < split.Length) {
					m_SerialNumber = split[2];
				}
				if (3 < split.Length) {
					m_FirmwareRevision = split[3];
				}

				// hard coded fixup because we have older VNA's that contain "Keysight Technologies" instead of "Keysight"
				if (m_Manufacturer == "Keysight Technologies") {
					m_Manufacturer = "Keysight";
				}

				// Non-empty Model and Manufacturer values under the LXI key take precedence over
				// the idn fields and over the fixup above. This override runs only when an idn
				// string is present.
				string tmpModel = "";
				string tmpMan = "";
				try {
					tmpModel = GetVNAInfoFromRegistry_String(@"Software\Keysight\Network Analyzer\LXI", "Model");
					if (!string.IsNullOrEmpty(tmpModel)) {
						m_ModelName = tmpModel;
					}
				} catch (Exception) { }
				try { 
					tmpMan = GetVNAInfoFromRegistry_String(@"Software\Keysight\Network Analyzer\LXI", "Manufacturer");
					if (!string.IsNullOrEmpty(tmpMan)) {
						m_Manufacturer = tmpMan;
					}
				} catch (Exception) { }
			}
		}

		/// <summary>
		/// Copies the fields onto the shared LxiDataManager instance, so it has to run after
		/// GetVNAInfoFromRegistry. An exception partway through is swallowed, and properties
		/// already assigned keep their new values.
		/// </summary>
		static void Initialize_LxiDataManager() {
			try {
				LxiDataManager ldm = LxiDataManager.Instance;
				
				ldm.IsInstrument = true;

				ldm.FirmwareRevision = m_FirmwareRevision;
				ldm.ModelName = m_ModelName;
				ldm.InstrumentType = m_instrument_type;

				ldm.IsLxiCompliant = true;
				ldm.LxiClass = "C";
				ldm.LxiExtensions = m_ext_functions;
				ldm.LxiVersion = "1.5 LXI Device Specification 2016";
				ldm.LxiVersionNumber = 1.5;

				ldm.LxiExtensions = m_ext_functions;
				ldm.Manufacturer = m_Manufacturer;
				ldm.ModelName = m_ModelName;
				ldm.SerialNumber = m_SerialNumber;
				ldm.SupportsGpib = true;
				ldm.SupportsScpi = true;
				ldm.SupportsUsb = true;
				ldm.UsbModelCode = m_usb_prod_id;
			} catch (Exception) { }
		}

		/// <summary>
		/// Writes the fragment to Web.Config in the LXI data folder and replaces any existing file.
		/// If the folder cannot be created, the StreamWriter constructor throws, and no file is
		/// written.
		/// </summary>
		static void Initialize_WebConfig() {
            try {
				System.IO.Directory.CreateDirectory(m_ProgData_LXI_dir);
			} catch (System.Exception) { }

			// The path is app-relative, so it resolves under the site's Images folder.
			string image_name = "~/Images/" + m_image_file;
			string fragment;

			fragment = System.IO.Path.Combine(m_ProgData_LXI_dir, "Web.Config");

			// Each link ends with the model name, so the links follow whatever model was read from
			// the registry.
			string support_address = "http://www.vendor.example/support/" + m_ModelName;
			string product_address = "http://www.vendor.example/products/" + m_ModelName;
			string manual_address = "http://www.vendor.example/manuals/" + m_ModelName;

			// Write the string to a file.
			try {
				using (StreamWriter file = new StreamWriter(fragment)) {

					file.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
					file.WriteLine("<appSettings>");
					file.WriteLine("<add key = \"lxi:CopyrightYears\" value = \"2017\" />");
					// The banner, model and image values are inserted into the attribute text
					// exactly as read.
					file.WriteLine("<add key = \"lxi:HeaderName\" value = \"" + m_top_banner + "\" />");
					file.WriteLine("<add key = \"lxi:InstrumentName\" value = \"" + m_ModelName + "\" />");
					file.WriteLine("<add key = \"lxi:InstrumentImagePath\" value = \"" + image_name + "\" />");
					file.WriteLine("<add key = \"lxi:InstrumentIdentifyImagePath\" value = \"" + image_name + "\" />");
					// The command list is a JSON array whose quotes are written as &quot; entities
					// so it fits inside a double-quoted attribute.
					file.WriteLine("<add key = \"lxi:InstrumentIOPredefinedCommands\" value = \"[&quot;*IDN?&quot;,&quot;*CLS&quot;,&quot;*OPC?&quot;,&quot;*RST&quot;,&quot;*STB?&quot;,&quot;SEPARATOR&quot;,&quot;:SYSTem:ERRor?&quot;]\" />");
					file.WriteLine("<add key = \"lxi:InstrumentIOCommandsAsQuery\" value = \"[]\" />");
					file.WriteLine("<add key = \"lxi:InstrumentIOSupportsTcpipControl\" value = \"true\" />");
					// This attribute is delimited with single quotes so the JSON inside can keep
					// plain double quotes.
					file.WriteLine("<add key = \"lxi:NavBarLinks\" value = '[{\"Text\":\"Control Instrument\", \"Controller\":\"InstrumentIO\"}, {\"Text\":\"Get Image\", \"Controller\":\"GetImage\"}, {\"Text\":\"Transfer Data\", \"Controller\":\"TransferData\"}, {\"Text\":\"Save / Recall\", \"Controller\":\"SaveRecall\"}]' />");
					file.WriteLine("<add key = \"lxi:NavBarMoreLinks\" value = \"[]\" />");
					file.WriteLine("<add key = \"lxi:ProductLinks\" value = '[{\"Text\":\"Documents\", \"Url\":\"" + manual_address + "\"},{\"Text\":\"Support\", \"Url\":\"" + support_address + "\"},{\"Text\":\"Product\", \"Url\":\"" + product_address + "\"}]' />");
					file.WriteLine("</appSettings>");

				}
			} catch (Exception) { }
		}

		/// <summary>
		/// If the registry load ran after the other two steps, both the web config and the data
		/// manager would get the built-in defaults.
		/// </summary>
		public void Initialize() {
			GetVNAInfoFromRegistry();
			
			Initialize_WebConfig();
			Initialize_LxiDataManager();
		}

		/// <summary>
		/// Builds the description from the values the manager currently holds. For example,
		/// manufacturer "A", model "VNA", type "PNA" and serial "0" give "A VNA PNA - 0".
		/// </summary>
		public void DoResetDescription() {
			try {
				LxiDataManager ldm = LxiDataManager.Instance;
				ldm.Description =
					ldm.Manufacturer + " "
					+ ldm.ModelName + " "
					+ ldm.InstrumentType + " - "
					+ ldm.SerialNumber;
			} catch (Exception) { }
		}

		/// <summary>
		/// Both reset methods hand off to the singleton and ignore any exception it raises.
		/// </summary>
		public void DoFactoryReset() {
			try {
				LxiDataManager ldm = LxiDataManager.Instance;
				ldm.DoFactoryDefaultsReset();
			} catch (Exception) { }
		}

		public void DoLxiReset() {
			try {
				LxiDataManager ldm = LxiDataManager.Instance;
				ldm.DoLciReset();
			} catch (Exception) { }
		}
	}
}

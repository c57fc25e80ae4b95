/*
 * Holds the app's configuration as a process-wide singleton: Init builds it once, and Get returns
 * null until then. Construction fills in defaults, lets Load overwrite them from config.xml in the
 * user's application-data folder, then makes sure the three data directories exist and saves a
 * newly made device id. Named page modes live in a loose string dictionary kept under a Settings
 * element. Save writes the XML first and then syncs the start-at-login value in the current user's
 * Run registry key.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using Microsoft.Win32;
using System.Diagnostics;

namespace BRINONOR
{
	/**
 * Application configuration file.
 */
	public class Settings
	{
		private const String CONFIG_XML = "config.xml";
		/// <summary>
		/// Folder that holds config.xml; Save creates it if it is absent, and the default backups
		/// folder sits beneath it.
		/// </summary>
		public static String APP_PATH = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\BRINONOR";
		private static String CONFIG_XML_PATH { get { return APP_PATH + "\\" + CONFIG_XML; } }
		public const String AUTOSTART = "-autostart";
		public const String SEND = "-send";
		
		private const String START_ON_BOOT_REGKEY = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

		private const String DEVICE_NAME = "DeviceName";
		private const String DEVICE_ID = "DeviceId";
		private const String BACKUPS_DIRECTORY = "BackupsDirectory";
		private const String INBOX_DIRECTORY = "InboxDirectory";
		private const String MOBILE_STORAGE_DIRECTORY = "MobileStorageDirectory";
		private const String SETTINGS = "Settings";
		private const String THUMB_MODE = "ThumbMode";
		private const String LIST_MODE = "ListMode";

		private static Settings instance;

		public String DeviceName { get; set; }
		public String DeviceId { get; set; }
		public String BackupsDirectory { get; set; }
		public String InboxDirectory { get; set; }
		public String MobileStorageDirectory { get; set; }
		public bool StartOnBoot { get; set; }

		/// <summary>
		/// Page-mode entries by name, holding the strings ThumbMode or ListMode; they stay in
		/// memory until Save writes them out.
		/// </summary>
		private Dictionary<string, string> modeSettings = new Dictionary<string,string>();

		/// <summary>
		/// Defaults come first so that a missing or unreadable config.xml still leaves usable
		/// paths. The directories are created only after Load, so they match whichever paths won.
		/// </summary>
		private Settings()
		{
			InitDefault();
			String newId = DeviceId;
			Load();
			Utils.CreateDirectory(BackupsDirectory);
			Utils.CreateDirectory(InboxDirectory);
			Utils.CreateDirectory(MobileStorageDirectory);
			if (DeviceId == newId)
				Save();
		}

		/// <summary>
		/// Maps the stored string back to the enum. A missing name or any other stored text, such
		/// as Grid, returns defValue.
		/// </summary>
		public PageMode GetModeSetting(String name, PageMode defValue)
		{
			if (!modeSettings.ContainsKey(name))
				return defValue;
			String value = modeSettings[name];
			if (value.Equals(THUMB_MODE))
				return PageMode.ThumbMode;
			else if (value.Equals(LIST_MODE))
				return PageMode.ListMode;
			return defValue;
		}

		/// <summary>
		/// Values other than ThumbMode and ListMode are ignored, which leaves any earlier entry for
		/// the name unchanged.
		/// </summary>
		public void SetModeSetting(String name, PageMode value)
		{
			if (value == PageMode.ThumbMode)
				modeSettings[name] = THUMB_MODE;
			else if (value == PageMode.ListMode)
				modeSettings[name] = LIST_MODE;
		}

		private void InitDefault()
		{
			DeviceName = Dns.GetHostName();
			// Replaced by the saved id when Load succeeds; a new GUID is saved by the constructor.
			DeviceId = Guid.NewGuid().ToString();
			BackupsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
			                  + "\\BRINONOR\\Backups";
			InboxDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
			               + "\\BRINONORInbox";
			MobileStorageDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
			                       + "\\BRINONORMobileData";
		}

		public void Load()
		{
			var doc = new XmlDocument();
			try
			{
				// A missing or malformed file throws here before anything changes, so the defaults
				// and the current dictionary stay. An exception further on can leave some fields
				// loaded and others not.
				doc.Load(CONFIG_XML_PATH);
				modeSettings.Clear();
				DeviceName = XMLUtils.LoadValue(doc.DocumentElement, DEVICE_NAME);
				DeviceId = XMLUtils.LoadValue(doc.DocumentElement, DEVICE_ID);
				BackupsDirectory = XMLUtils.LoadValue(doc.DocumentElement, BACKUPS_DIRECTORY);
				InboxDirectory = XMLUtils.LoadValue(doc.DocumentElement, INBOX_DIRECTORY);
				MobileStorageDirectory = XMLUtils.LoadValue(doc.DocumentElement, MOBILE_STORAGE_DIRECTORY);
				XmlNode settingsNode = XMLUtils.GetNode(doc.DocumentElement, SETTINGS);
				if (settingsNode != null)
				{
					XmlNodeList list = settingsNode.ChildNodes;
					for (int i = 0; i < list.Count; i++)
					{
						XmlNode node = list[i];
						// Only element children count, so whitespace and comments are skipped; a
						// repeated name keeps its last value.
						if (node.NodeType == XmlNodeType.Element)
							modeSettings[node.Name] = node.InnerText;
					}
				}
				// Read only after the file loads, so with no config.xml StartOnBoot stays false
				// even when the registry value exists.
				StartOnBoot = HasRegValue(START_ON_BOOT_REGKEY, "BRINONOR");
			}
			catch (Exception)
			{
			}
		}

		public void Save()
		{
			if (!System.IO.Directory.Exists(APP_PATH))
				System.IO.Directory.CreateDirectory(APP_PATH);
			
			var doc = new XmlDocument();
			doc.AppendChild(doc.CreateProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\""));
			XmlElement root = doc.CreateElement("config");
			doc.AppendChild(root);
			XmlElement docElem = doc.DocumentElement;
			XMLUtils.SaveValue(doc, docElem, DEVICE_NAME, DeviceName);
			XMLUtils.SaveValue(doc, docElem, DEVICE_ID, DeviceId);
			XMLUtils.SaveValue(doc, docElem, BACKUPS_DIRECTORY, BackupsDirectory);
			XMLUtils.SaveValue(doc, docElem, INBOX_DIRECTORY, InboxDirectory);
			XMLUtils.SaveValue(doc, docElem, MOBILE_STORAGE_DIRECTORY, MobileStorageDirectory);
			XmlElement settingsNode = doc.CreateElement(SETTINGS);
			foreach (string key in modeSettings.Keys)
				XMLUtils.SaveValue(doc, settingsNode, key, modeSettings[key]);
			docElem.AppendChild(settingsNode);
			doc.Save(CONFIG_XML_PATH);

			// The registry is synced only after the file is written. If doc.Save throws, the Run
			// value is left as it was.
			if (StartOnBoot)
				SaveRegValue(START_ON_BOOT_REGKEY, "BRINONOR", Process.GetCurrentProcess().MainModule.FileName + " " + AUTOSTART);
			else
				RemoveRegValue(START_ON_BOOT_REGKEY, "BRINONOR");
		}

		private void SaveRegValue(String key, String name, String value)
		{
			var reg = Registry.CurrentUser.OpenSubKey(key, true);
			reg.SetValue(name, value);
			reg.Close();
		}
		private bool HasRegValue(String key, String name)
		{
			var reg = Registry.CurrentUser.OpenSubKey(key);
			try
			{
				return (reg.GetValue(name) != null);
			}
			finally
			{
				reg.Close();
			}
		}
		private void RemoveRegValue(String key, String name)
		{
			var reg = Registry.CurrentUser.OpenSubKey(key, true);
			// Checked first because DeleteValue throws when no value has that name.
			if (reg.GetValue(name) != null)
				reg.DeleteValue(name);
			reg.Close();
		}
		
		/// <summary>
		/// Later calls do nothing, so the state loaded by the first call is kept.
		/// </summary>
		public static void Init()
		{
			if (instance != null)
				return;
			instance = new Settings();
		}
		
		public static Settings Get()
		{
			return instance;
		}
	}
}

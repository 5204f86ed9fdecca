using System;
using System.Collections;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fish
{
	/// <summary>
	/// The configuration: FishRoot/initContext.json read into FSUtil.currentEvent. Without the
	/// file, or without a HostUrl in it, HostUrl is "" and the FSRemote timers stay idle.
	/// </summary>
	public class FSApplication
	{
		private static FSApplication instance = null;

		private static string[] keys = { "HostUrl", "FbAppId", "FbScope", "customer", "IntegrationIP", "clientZip_hash" };

		private FSApplication()
		{
		}

		public static FSApplication GetInstance()
		{
			if (instance == null)
			{
				instance = new FSApplication();
			}
			return instance;
		}

		public void init()
		{
			refresh();
		}

		/// <summary>
		/// The known keys missing from the file become "" so the casts in the callers never see a
		/// missing value. Keys that only the app sets (supports_visit_batch) are kept.
		/// </summary>
		public void refresh()
		{
			Hashtable config = new Hashtable();
			string file = FSFileManager.GetInstance().FishRoot + "initContext.json";
			if (!File.Exists(file))
				FSUtil.FSLog("FSApplication", "no configuration: " + file);
			else
			{
				try
				{
					foreach (JProperty item in JObject.Parse(File.ReadAllText(file)).Properties())
					{
						JValue value = item.Value as JValue;
						if (value == null)
							config[item.Name] = item.Value.ToString(Formatting.None);
						else if (value.Value is bool)
							config[item.Name] = (bool)value.Value ? "true" : "false";
						else
							config[item.Name] = Convert.ToString(value.Value, CultureInfo.InvariantCulture);
					}
				}
				catch (Exception e)
				{
					FSUtil.FSLog("FSApplication", "configuration error: " + e.ToString());
				}
			}
			foreach (string key in keys)
				if (!config.Contains(key))
					config[key] = "";
			foreach (DictionaryEntry item in config)
				FSUtil.currentEvent[item.Key] = item.Value;
			FSUtil.FSLog("FSApplication", "host: " + HostUrl);
		}

		private static string setting(string key)
		{
			return (string)FSUtil.currentEvent[key] ?? "";
		}

		public string HostUrl
		{
			get { return setting("HostUrl"); }
		}

		public string FbAppId
		{
			get { return setting("FbAppId"); }
		}

		public string FbScope
		{
			get { return setting("FbScope"); }
		}
	}
}

/*
 * Keeps one shared table of named status strings, created lazily by GetInstance, which callers
 * read, change, compare and count up by key. Initialize or Load must run first, because the table
 * is null until one of them does; Load also records the path that Save writes back to.
 */
using System.Collections;
using System.Collections.Generic;
using fastJSON;

namespace Fish
{
	public class FSStatus
	{
		private static FSStatus instance = null;
		private IDictionary currentStatus;

		private FSStatus ()
		{
		}

		public static FSStatus GetInstance()
		{
			if(instance == null)
			{
				instance = new FSStatus ();
			}
			return instance;
		}

		public void Initialize()
		{
			currentStatus = new Dictionary<string, string>();
			currentStatus ["Queue"] = "0";
			currentStatus ["Queue_Integration"] = "0";
			currentStatus ["Server_running"] = "running";
			currentStatus ["Event_running"] = "closed";
			currentStatus ["Checkins"] = "success";
			currentStatus ["Checkok"] = "0";
			currentStatus ["Sequence"] = "0";
			currentStatus ["BatteryLevel"] = "100";
			currentStatus ["Charging"] = "none";
		}

		public string File { get; set; }
		
		public void Set(string status, string newval)
		{
			currentStatus [status] = newval;
		}

		public string Get(string status)
		{
			return (string)currentStatus [status];
		}

		public string IsEqual(string status, string compareTo)
		{
			// Gives the strings "true" or "false" instead of a bool.
			if ((string)currentStatus [status] == compareTo) {
				return "true";
			} else {
				return "false";
			}
		}

		public void Inc(string count)
		{
			// The stored value must parse as an int, so "0" becomes "1".
			string s = (string)currentStatus [count];
			int i = int.Parse (s);
			i = i + 1;
			currentStatus [count] = i.ToString ();
		}

		public void Save()
		{
			string s = JSON.Instance.ToJSON(currentStatus, false);
			System.IO.File.WriteAllText(File, s);
		}
			
		public string Load(string file)
		{
			currentStatus = new Dictionary<string, string>();
			File = file;

			string s = System.IO.File.ReadAllText(file);
			currentStatus = JSON.Instance.Parse(s) as IDictionary;

			// Battery level and charging state go back to their defaults on every load, whatever
			// the file held.
			currentStatus ["BatteryLevel"] = "100";
			currentStatus ["Charging"] = "none";
					
			return s;
		}

		public string ToJSON()
		{
			return JSON.Instance.ToJSON(currentStatus, false);
		}

		public void updateBatteryStatus ()
		{
		}	
	}
}

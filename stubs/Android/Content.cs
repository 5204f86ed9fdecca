// Stand-in for Android.Content, Android.Content.PM and Android.Content.Res: contexts, intents with
// extras, broadcast receivers, assets read from the app's Assets/ folder, the manifest's package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

namespace Android.Content
{
	public class Context : Java.Lang.Object
	{
		public const string TelephonyService = "phone";
		public const string VibratorService = "vibrator";
		public const string WifiService = "wifi";
		public const string InputMethodService = "input_method";
		public const string PowerService = "power";
		public const string UsbService = "usb";

		public virtual object GetSystemService(string name)
		{
			switch (name) {
			case UsbService: return Android.Hardware.Usb.UsbManager.Default;
			case TelephonyService: return Android.Telephony.TelephonyManager.Default;
			case VibratorService: return Android.OS.Vibrator.Default;
			case WifiService: return Android.Net.Wifi.WifiManager.Default;
			case InputMethodService: return Android.Views.InputMethods.InputMethodManager.Default;
			case PowerService: return PowerManager.Default;
			}
			return null;
		}

		public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
		{
			return RegisterReceiver(receiver, filter, null, null);
		}

		// A battery filter with no receiver answers with the sticky battery intent.
		public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter, string permission, Handler handler)
		{
			if (receiver != null) {
				lock (AndroidHost.Receivers)
					AndroidHost.Receivers.Add(Tuple.Create(receiver, filter, handler));
			}
			if (filter.HasAction(Intent.ActionBatteryChanged)) {
				// The intent carries only the level and a scale of 100, unlike Android's sticky
				// battery intent, which also holds status, health, plug type and more.
				Intent battery = new Intent(Intent.ActionBatteryChanged);
				battery.PutExtra(BatteryManager.ExtraLevel, BatteryManager.Level);
				battery.PutExtra(BatteryManager.ExtraScale, 100);
				return battery;
			}
			return null;
		}

		/// <summary>
		/// Removing a receiver that was never registered does nothing here, unlike Android, which
		/// throws IllegalArgumentException.
		/// </summary>
		public void UnregisterReceiver(BroadcastReceiver receiver)
		{
			lock (AndroidHost.Receivers)
				AndroidHost.Receivers.RemoveAll(r => r.Item1 == receiver);
		}

		public void SendBroadcast(Intent intent)
		{
			AndroidHost.Broadcast(intent);
		}

		public AssetManager Assets { get { return AssetManager.Default; } }
		public Context ApplicationContext { get { return AndroidHost.Application; } }
		public Context BaseContext { get { return this; } }
		public Application Application { get { return AndroidHost.Application; } }
		public Resources Resources { get { return Resources.Default; } }
		public PackageManager PackageManager { get { return PackageManager.Default; } }
		public string PackageName { get { return PackageManager.Default.Package; } }

		public virtual void StartActivity(Intent intent)
		{
			AndroidHost.Launch(intent, null, -1);
		}

		public void StartActivity(Type type)
		{
			StartActivity(new Intent(this, type));
		}
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionMain = "android.intent.action.MAIN";
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionBatteryChanged = "android.intent.action.BATTERY_CHANGED";
		public const string CategoryLauncher = "android.intent.category.LAUNCHER";
		public const string CategoryHome = "android.intent.category.HOME";
		public const string CategoryDefault = "android.intent.category.DEFAULT";

		readonly Dictionary<string, object> extras = new Dictionary<string, object>();
		readonly List<string> categories = new List<string>();

		public Intent() { }
		public Intent(string action) { Action = action; }
		public Intent(Context context, Type type) { ComponentType = type; }
		/// <summary>
		/// Categories are not copied, unlike Android's copy constructor, which copies them along
		/// with the other fields.
		/// </summary>
		public Intent(Intent other)
		{
			Action = other.Action;
			ComponentType = other.ComponentType;
			Package = other.Package;
			Data = other.Data;
			Type = other.Type;
			foreach (var e in other.extras)
				extras[e.Key] = e.Value;
		}

		public string Action { get; set; }
		public Type ComponentType { get; set; }
		public string Package { get; set; }
		public Android.Net.Uri Data { get; set; }
		public string Type { get; set; }

		public Intent AddCategory(string category) { categories.Add(category); return this; }
		public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
		public Intent SetPackage(string package) { Package = package; return this; }

		public Intent PutExtra(string name, object value) { extras[name] = value; return this; }
		public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
		public Intent PutExtra(string name, bool value) { extras[name] = value; return this; }
		public Intent PutExtra(string name, int value) { extras[name] = value; return this; }
		public Intent PutExtra(string name, long value) { extras[name] = value; return this; }
		public Intent PutExtra(string name, byte[] value) { extras[name] = value; return this; }
		public Intent PutExtra(string name, IParcelable value) { extras[name] = value; return this; }
		public Intent PutExtra(string name, IParcelable[] value) { extras[name] = value; return this; }

		T Get<T>(string name, T def) { object v; return extras.TryGetValue(name, out v) && v is T ? (T)v : def; }

		public string GetStringExtra(string name) { return Get<string>(name, null); }
		public bool GetBooleanExtra(string name, bool def) { return Get(name, def); }
		public int GetIntExtra(string name, int def) { return Get(name, def); }
		public long GetLongExtra(string name, long def) { return Get(name, def); }
		public byte[] GetByteArrayExtra(string name) { return Get<byte[]>(name, null); }
		public Java.Lang.Object GetParcelableExtra(string name) { return Get<object>(name, null) as Java.Lang.Object; }
		public IParcelable[] GetParcelableArrayExtra(string name) { return Get<IParcelable[]>(name, null); }
		public bool HasExtra(string name) { return extras.ContainsKey(name); }

		public override string ToString()
		{
			string s = "action=" + Action;
			if (ComponentType != null) s += " component=" + ComponentType.Name;
			if (Package != null) s += " package=" + Package;
			if (Data != null) s += " data=" + Data;
			if (Type != null) s += " type=" + Type;
			foreach (var e in extras)
				s += " " + e.Key + "=" + e.Value;
			return s;
		}
	}

	public class IntentFilter : Java.Lang.Object
	{
		readonly List<string> actions = new List<string>();

		public IntentFilter() { }
		public IntentFilter(string action) { actions.Add(action); }
		public void AddAction(string action) { actions.Add(action); }
		public bool HasAction(string action) { return actions.Contains(action); }
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive(Context context, Intent intent);
	}
}

namespace Android.Content.Res
{
	public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2 }

	public class Configuration : Java.Lang.Object
	{
		public Orientation Orientation {
			get { return AndroidHost.ScreenWidth > AndroidHost.ScreenHeight ? Orientation.Landscape : Orientation.Portrait; }
		}
	}

	public class Resources : Java.Lang.Object
	{
		public static readonly Resources Default = new Resources();
		public Configuration Configuration { get { return new Configuration(); } }
	}

	public class AssetManager : Java.Lang.Object
	{
		public static readonly AssetManager Default = new AssetManager();

		public static string Root { get { return Path.Combine(AndroidHost.AppDir, "Assets"); } }

		public Stream Open(string path)
		{
			string file = Path.Combine(Root, path);
			if (!File.Exists(file))
				throw new Java.IO.FileNotFoundException(path);
			return File.OpenRead(file);
		}

		public string[] List(string path)
		{
			string dir = Path.Combine(Root, path);
			if (!Directory.Exists(dir))
				return new string[0];
			return Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
		}
	}
}

namespace Android.Content.PM
{
	public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }

	[Flags]
	public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }

	[Flags]
	public enum PackageInfoFlags { MetaData = 0x80 }

	public class PackageInfo : Java.Lang.Object
	{
		public string PackageName;
		public string VersionName;
	}

	public class PackageManager : Java.Lang.Object
	{
		public static readonly PackageManager Default = new PackageManager();

		XElement Root { get { return AndroidHost.Manifest().Root; } }

		public string Package { get { return (string)Root.Attribute("package"); } }

		public PackageInfo GetPackageInfo(string name, PackageInfoFlags flags)
		{
			// Only this app's own package is known, so any other name throws, even one that would
			// be installed on a device. Android throws PackageManager.NameNotFoundException rather
			// than a plain exception.
			if (name != Package)
				throw new Java.Lang.Exception("NameNotFoundException: " + name);
			return new PackageInfo { PackageName = Package, VersionName = (string)Root.Attribute(AndroidHost.AndroidNs + "versionName") };
		}

		// Other apps are outside this host: their launch intent is only printed when started.
		public Intent GetLaunchIntentForPackage(string packageName)
		{
			// An intent comes back for any name, unlike Android, which returns null for a package
			// that is not installed or has no launcher activity.
			return new Intent(Intent.ActionMain).SetPackage(packageName);
		}
	}
}

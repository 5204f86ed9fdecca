// Stand-in for Android.Net (Uri, Wifi.WifiManager), Java.Net (NetworkInterface on this machine's
// real interfaces, InterfaceAddress, InetAddress), Java.Nio.ByteBuffer and the part of
// Android.Runtime.JNIEnv the app uses to read a ByteBuffer's backing array (ByteBuffer.array()).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Android.App;

namespace Android.Net
{
	public class Uri : Java.Lang.Object
	{
		readonly string text;

		Uri(string text) { this.text = text; }

		public static Uri Parse(string uriString) { return new Uri(uriString); }
		public static Uri FromFile(Java.IO.File file) { return new Uri("file://" + file.AbsolutePath); }

		public string Scheme { get { int i = text.IndexOf(':'); return i < 0 ? null : text.Substring(0, i); } }
		/// <summary>
		/// Any URI but a file: one goes through System.Uri, which throws on a string it cannot
		/// parse; Android's Uri never throws and gives null when there is no path.
		/// </summary>
		public string Path { get { return Scheme == "file" ? text.Substring(7) : new System.Uri(text).AbsolutePath; } }

		public override string ToString() { return text; }
	}
}

namespace Android.Net.Wifi
{
	public class WifiManager : Java.Lang.Object
	{
		public static readonly WifiManager Default = new WifiManager();

		public bool IsWifiEnabled { get; private set; } = true;

		public bool SetWifiEnabled(bool enabled)
		{
			// Always succeeds and only sets this flag; Android can refuse the call and return
			// false.
			IsWifiEnabled = enabled;
			AndroidHost.Print("wifi: " + (enabled ? "enabled" : "disabled"));
			return true;
		}
	}
}

namespace Java.Net
{
	class Enumeration : Java.Util.IEnumeration
	{
		readonly Queue<Java.Lang.Object> items;
		public Enumeration(IEnumerable<Java.Lang.Object> items) { this.items = new Queue<Java.Lang.Object>(items); }
		public bool HasMoreElements { get { return items.Count > 0; } }
		public Java.Lang.Object NextElement() { return items.Dequeue(); }
	}

	public class InetAddress : Java.Lang.Object
	{
		readonly System.Net.IPAddress address;

		internal InetAddress(System.Net.IPAddress address) { this.address = address; }

		public string HostAddress { get { return address.ToString(); } }
		public bool IsLoopbackAddress { get { return System.Net.IPAddress.IsLoopback(address); } }

		// As Java prints an address without a host name: "/192.168.1.20".
		public override string ToString() { return "/" + HostAddress; }
	}

	public class InterfaceAddress : Java.Lang.Object
	{
		internal InterfaceAddress(UnicastIPAddressInformation info)
		{
			Address = new InetAddress(info.Address);
			// IPv6 addresses always get 64 and an unreadable IPv4 mask gives 0, while Java reports
			// each address's real prefix.
			NetworkPrefixLength = (short)(info.Address.AddressFamily == AddressFamily.InterNetwork ? PrefixLength(info) : 64);
		}

		static int PrefixLength(UnicastIPAddressInformation info)
		{
			try {
				return info.IPv4Mask.GetAddressBytes().Sum(b => Convert.ToString(b, 2).Count(c => c == '1'));
			} catch (Exception) {
				return 0;
			}
		}

		public InetAddress Address { get; private set; }
		public short NetworkPrefixLength { get; private set; }
	}

	public class NetworkInterface : Java.Lang.Object
	{
		readonly System.Net.NetworkInformation.NetworkInterface nic;

		NetworkInterface(System.Net.NetworkInformation.NetworkInterface nic) { this.nic = nic; }

		public static Java.Util.IEnumeration NetworkInterfaces {
			get { return new Enumeration(System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Select(n => new NetworkInterface(n))); }
		}

		public string Name { get { return nic.Name; } }
		public string DisplayName { get { return nic.Name; } }
		public bool IsLoopback { get { return nic.NetworkInterfaceType == NetworkInterfaceType.Loopback; } }

		public IList<InterfaceAddress> InterfaceAddresses {
			get { return nic.GetIPProperties().UnicastAddresses.Select(a => new InterfaceAddress(a)).ToList(); }
		}

		public Java.Util.IEnumeration InetAddresses {
			get { return new Enumeration(InterfaceAddresses.Select(a => a.Address)); }
		}
	}
}

namespace Java.Nio
{
	public class ByteBuffer : Java.Lang.Object
	{
		readonly byte[] data;

		ByteBuffer(int capacity) { data = new byte[capacity]; }

		public static ByteBuffer Allocate(int capacity) { return new ByteBuffer(capacity); }

		public bool HasArray { get { return true; } }
		public int Capacity { get { return data.Length; } }

		// The backing array itself, as ByteBuffer.array() gives it.
		public byte[] Array() { return data; }
	}
}

namespace Android.Runtime
{
	public static class JNIEnv
	{
		static readonly Dictionary<string, IntPtr> refs = new Dictionary<string, IntPtr>();

		static IntPtr Ref(string key)
		{
			lock (refs) {
				IntPtr h;
				if (!refs.TryGetValue(key, out h))
					refs[key] = h = Java.Lang.Object.Register(key);
				return h;
			}
		}

		// A new global reference each time, as on Android; DeleteGlobalRef lets it go.
		public static IntPtr FindClass(string classRef) { return Java.Lang.Object.Register(classRef); }

		public static IntPtr GetMethodID(IntPtr jclass, string name, string signature)
		{
			// Any name and signature get an id, so a missing method fails only in
			// CallObjectMethod; JNI's GetMethodID fails at once.
			return Ref(Java.Lang.Object.GetObject(jclass) + "." + name + signature);
		}

		// Only java/nio/ByteBuffer.array()[B: a local reference to the buffer's backing byte[].
		public static IntPtr CallObjectMethod(IntPtr jobject, IntPtr jmethod)
		{
			Java.Nio.ByteBuffer buffer = Java.Lang.Object.GetObject(jobject) as Java.Nio.ByteBuffer;
			if (buffer == null || (string)Java.Lang.Object.GetObject(jmethod) != "java/nio/ByteBuffer.array()[B")
				throw new Java.Lang.Exception("NoSuchMethodError: " + Java.Lang.Object.GetObject(jmethod));
			return Java.Lang.Object.Register(buffer.Array());
		}

		// A managed copy of the Java array behind the reference.
		public static T[] GetArray<T>(IntPtr array)
		{
			T[] a = Java.Lang.Object.GetObject(array) as T[];
			return a == null ? null : (T[])a.Clone();
		}

		public static void DeleteLocalRef(IntPtr jobject) { Java.Lang.Object.Forget(jobject); }
		public static void DeleteGlobalRef(IntPtr jobject) { Java.Lang.Object.Forget(jobject); }
	}
}

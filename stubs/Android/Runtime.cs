// Stand-in for Android.Runtime (the resource id manager, which calls the app's
// Resource.UpdateIdValues once) and Android.Util.Log (log lines go to the console).
using System;
using System.Linq;
using Android.App;

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public class GeneratedEnumAttribute : Attribute
	{
	}

	public static class ResourceIdManager
	{
		static bool updated;

		public static void UpdateIdValues()
		{
			if (updated || AndroidHost.AppAssembly == null)
				return;
			updated = true;
			Type resource = AndroidHost.AppAssembly.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.GetMethod("UpdateIdValues") != null);
			if (resource != null)
				resource.GetMethod("UpdateIdValues").Invoke(null, null);
		}
	}
}

namespace Android.Util
{
	public static class Log
	{
		public static int Info(string tag, string msg) { return Write("I", tag, msg); }
		public static int Debug(string tag, string msg) { return Write("D", tag, msg); }
		public static int Error(string tag, string msg) { return Write("E", tag, msg); }
		public static int Error(string tag, string msg, Exception e) { return Write("E", tag, msg + ": " + e); }

		static int Write(string level, string tag, string msg)
		{
			Console.Error.WriteLine(level + "/" + tag + ": " + msg);
			// Android's Log methods return the number of bytes written; these always return 0.
			return 0;
		}
	}
}

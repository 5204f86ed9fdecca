// Stand-in for Android.OS: loopers, handlers and handler threads (the UI thread is the main
// looper), bundles, the build's device name (set by FISH_DEVICE), power and battery, the process id.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Android.OS
{
	public interface IParcelable
	{
	}

	public class Bundle : Java.Lang.Object
	{
	}

	public static class Build
	{
		public static string Device { get { return Android.App.AndroidHost.DeviceName; } }
	}

	public static class Process
	{
		public static int MyPid() { return System.Diagnostics.Process.GetCurrentProcess().Id; }
	}

	public static class Debug
	{
		public static void StartAllocCounting() { }
	}

	public class Looper : Java.Lang.Object
	{
		[ThreadStatic] static Looper current;
		static Looper main;
		readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
		internal Thread thread;

		public static Looper MainLooper { get { return main; } }
		public static Looper MyLooper() { return current; }

		// The UI thread: a background thread, so the process ends when the host's own thread does.
		internal static void PrepareMainLooper()
		{
			if (main != null)
				return;
			main = StartThread("main");
		}

		internal static Looper StartThread(string name)
		{
			Looper looper = new Looper();
			looper.thread = new Thread(() => {
				current = looper;
				foreach (Action a in looper.queue.GetConsumingEnumerable()) {
					try {
						a();
					} catch (Exception e) {
						Android.App.AndroidHost.Print("uncaught on " + name + ": " + e);
					}
				}
			});
			looper.thread.Name = name;
			looper.thread.IsBackground = true;
			looper.thread.Start();
			return looper;
		}

		internal void Post(Action a) { queue.Add(a); }
		public void Quit() { queue.CompleteAdding(); }
	}

	public class Handler : Java.Lang.Object
	{
		static readonly System.Collections.Generic.HashSet<Timer> pending = new System.Collections.Generic.HashSet<Timer>();
		readonly Looper looper;

		/// <summary>
		/// Android's parameterless Handler throws on a thread without a looper; this one falls back
		/// to the main looper instead.
		/// </summary>
		public Handler() : this(Looper.MyLooper() ?? Looper.MainLooper) { }
		public Handler(Looper looper) { this.looper = looper; }

		public bool Post(Action action)
		{
			looper.Post(action);
			return true;
		}

		public bool PostDelayed(Action action, long delayMillis)
		{
			Timer timer = null;
			timer = new Timer(_ => {
				lock (pending)
					pending.Remove(timer);
				looper.Post(action);
			});
			lock (pending)
				pending.Add(timer);
			timer.Change(delayMillis, Timeout.Infinite);
			return true;
		}
	}

	public class HandlerThread : Java.Lang.Object
	{
		readonly string name;
		public HandlerThread(string name) { this.name = name; }
		public Looper Looper { get; private set; }
		public void Start() { Looper = Looper.StartThread(name); }
	}

	public class PowerManager : Java.Lang.Object
	{
		public static readonly PowerManager Default = new PowerManager();

		public WakeLock NewWakeLock(WakeLockFlags flags, string tag) { return new WakeLock(); }

		public class WakeLock : Java.Lang.Object
		{
			public bool IsHeld { get; private set; }
			/// <summary>
			/// Android wake locks count acquires by default and throw on an extra release; here one
			/// Release clears any number of Acquires and an extra one does nothing.
			/// </summary>
			public void Acquire() { IsHeld = true; }
			public void Release() { IsHeld = false; }
		}
	}

	[Flags]
	public enum WakeLockFlags { Partial = 1, Full = 26 }

	public static class BatteryManager
	{
		public const string ExtraLevel = "level";
		public const string ExtraScale = "scale";
		// The battery level the host reports, in percent.
		public static int Level = 100;
	}
}

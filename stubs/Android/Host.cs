// Stand-in for the Android system's part: the main looper (UI thread), the activity stack with
// results, broadcasts, the app's folder (Assets/, Resources/, Properties/AndroidManifest.xml) and
// what the host prints (each script the page receives, page loads, intents for outside apps).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.App
{
	public static class AndroidHost
	{
		public static readonly List<string> Output = new List<string>();
		public static readonly List<Activity> Stack = new List<Activity>();
		public static readonly List<Tuple<Intent, Activity, int>> OutsideRequests = new List<Tuple<Intent, Activity, int>>();
		public static readonly List<Tuple<BroadcastReceiver, IntentFilter, Handler>> Receivers = new List<Tuple<BroadcastReceiver, IntentFilter, Handler>>();
		public static string AppDir = AppDomain.CurrentDomain.BaseDirectory;
		public static Assembly AppAssembly;
		public static string DeviceName = Environment.GetEnvironmentVariable("FISH_DEVICE") ?? "generic";
		public static int ScreenWidth = 800, ScreenHeight = 1280;
		static Application application;

		public static Application Application {
			get { return application ?? (application = new Application()); }
		}

		public static Activity CurrentActivity {
			get { lock (Stack) return Stack.LastOrDefault(); }
		}

		public static void Print(string line)
		{
			lock (Output)
				Output.Add(line);
			Console.WriteLine(line);
		}

		public static int OutputCount { get { lock (Output) return Output.Count; } }

		public static List<string> OutputSince(int index)
		{
			lock (Output)
				return Output.Skip(index).ToList();
		}

		// Waits until a line printed from index on contains the text; returns that line or null.
		public static string WaitForOutput(int index, string text, int timeoutMs = 10000)
		{
			string found = null;
			WaitFor(() => (found = OutputSince(index).FirstOrDefault(l => l.Contains(text))) != null, timeoutMs);
			return found;
		}

		public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
			while (!condition()) {
				if (DateTime.Now > end)
					return false;
				Thread.Sleep(20);
			}
			return true;
		}

		public static XDocument Manifest()
		{
			return XDocument.Load(Path.Combine(AppDir, "Properties", "AndroidManifest.xml"));
		}

		public static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

		public static Type FindType(string name)
		{
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
				Type t = a.GetType(name, false);
				if (t != null)
					return t;
			}
			// Not loaded yet: the class's first namespace part names its assembly (Fish, NativeUI).
			return Type.GetType(name + ", " + name.Split('.')[0], false);
		}

		// Starts the UI thread and the manifest's launcher activity.
		public static Activity Start()
		{
			Looper.PrepareMainLooper();
			XDocument manifest = Manifest();
			Directory.CreateDirectory("/mnt/sdcard");
			// Only the LAUNCHER category is checked here, so the first activity with it in any
			// filter starts; Android's launcher also needs the MAIN action in that same filter.
			XElement launcher = manifest.Descendants("activity").First(a => a.Descendants("category")
				.Any(c => (string)c.Attribute(AndroidNs + "name") == "android.intent.category.LAUNCHER"));
			Type type = FindType((string)launcher.Attribute(AndroidNs + "name"));
			AppAssembly = type.Assembly;
			Application.StartActivity(new Intent(Application, type));
			WaitFor(() => CurrentActivity != null);
			Idle();
			return CurrentActivity;
		}

		public static void Post(Action a)
		{
			Looper.MainLooper.Post(a);
		}

		public static void RunOnUi(Action a)
		{
			if (Looper.MyLooper() == Looper.MainLooper)
				a();
			else
				Post(a);
		}

		public static T Invoke<T>(Func<T> f)
		{
			if (Looper.MyLooper() == Looper.MainLooper)
				return f();
			T result = default(T);
			Exception error = null;
			ManualResetEventSlim done = new ManualResetEventSlim();
			Post(() => {
				try { result = f(); } catch (Exception e) { error = e; }
				done.Set();
			});
			done.Wait();
			if (error != null)
				throw new TargetInvocationException(error);
			return result;
		}

		public static void Invoke(Action a)
		{
			Invoke<object>(() => { a(); return null; });
		}

		// Returns once everything posted to the UI thread so far has run.
		public static void Idle()
		{
			Invoke(() => { });
		}

		internal static void Launch(Intent intent, Activity caller, int requestCode)
		{
			Type type = intent.ComponentType;
			// An intent naming no class of this program starts nothing here: it is printed and
			// held until AnswerOutside answers the caller, where Android starts an installed app
			// that handles it, or throws ActivityNotFoundException when none does.
			if (type == null) {
				Print("intent: " + intent);
				lock (OutsideRequests)
					OutsideRequests.Add(Tuple.Create(intent, caller, requestCode));
				return;
			}
			Post(() => {
				Activity act = (Activity)Activator.CreateInstance(type);
				act.Intent = intent;
				act.caller = caller;
				act.requestCode = requestCode;
				Activity prev = CurrentActivity;
				if (prev != null)
					prev.Pause();
				lock (Stack)
					Stack.Add(act);
				Print("activity: " + type.Name);
				act.Create();
				if (!act.finishing)
					act.Resume();
			});
		}

		internal static void Finished(Activity act)
		{
			Post(() => {
				bool top = act == CurrentActivity;
				lock (Stack) {
					if (!Stack.Remove(act))
						return;
				}
				if (top)
					act.Pause();
				act.Destroy();
				if (act.caller != null && act.requestCode >= 0)
					act.caller.ActivityResult(act.requestCode, act.resultCode, act.resultData);
				Activity next = CurrentActivity;
				if (top && next != null)
					next.Resume();
			});
		}

		// Answers the oldest outside-app request made for a result (scanner, installer...).
		public static bool AnswerOutside(Result result, Intent data)
		{
			Tuple<Intent, Activity, int> request;
			lock (OutsideRequests) {
				request = OutsideRequests.FirstOrDefault(r => r.Item2 != null && r.Item3 >= 0);
				if (request == null)
					return false;
				OutsideRequests.Remove(request);
			}
			Post(() => request.Item2.ActivityResult(request.Item3, result, data));
			return true;
		}

		public static void Broadcast(Intent intent)
		{
			List<Tuple<BroadcastReceiver, IntentFilter, Handler>> list;
			lock (Receivers)
				list = Receivers.Where(r => r.Item2.HasAction(intent.Action)).ToList();
			foreach (var r in list) {
				Action deliver = () => r.Item1.OnReceive(Application, intent);
				if (r.Item3 != null)
					r.Item3.Post(deliver);
				else
					Post(deliver);
			}
		}

		// A key press on the current activity; an unhandled Back finishes it, as Android does.
		public static bool Key(Keycode code)
		{
			return Invoke(() => {
				Activity act = CurrentActivity;
				bool handled = act.OnKeyDown(code, new KeyEvent(KeyEventActions.Down, code));
				if (!handled && code == Keycode.Back)
					act.OnBackPressed();
				return handled;
			});
		}

		// Measures and lays out the activity's views on the screen, then shows its surfaces.
		internal static void LayoutPass(Activity act)
		{
			foreach (View root in act.roots.ToArray()) {
				root.Measure(View.MeasureSpec.MakeMeasureSpec(ScreenWidth, MeasureSpecMode.Exactly), View.MeasureSpec.MakeMeasureSpec(ScreenHeight, MeasureSpecMode.Exactly));
				root.Layout(0, 0, ScreenWidth, ScreenHeight);
			}
		}

		public static IEnumerable<View> AllViews(Activity act)
		{
			return act.roots.ToArray().SelectMany(r => r.SelfAndDescendants());
		}
	}
}

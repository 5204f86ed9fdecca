/*
 * Tests the page-to-app bridge (the "js" command), the start-page choice, hidden mode, the kiosk
 * message queue and activity recreation. Page builds "js" command lines with Newtonsoft.Json and
 * pulls a callback's text argument out of a printed line. It also reads whatever the app appended
 * to its log from a byte offset on. CoreTests drives the app through these helpers and checks
 * printed lines, log text and static fields. It restores changed files and fields in finally, so
 * the shared app goes back to its bootstrap start state.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Views;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fish.Tests
{
	// Helpers for the page's calls: js lines for Android.callC, and what the app logged meanwhile.
	static class Page
	{
		public const string Bootstrap = "load: file:///android_asset/common/bootstrap.html";

		public static string Js(string func, string callback, params object[] args)
		{
			// JArray.FromObject keeps bools and numbers as JSON types rather than strings, which
			// the field and parameter conversions below rely on.
			JObject call = new JObject { ["func"] = func, ["args"] = JArray.FromObject(args) };
			if (callback != null)
				call["callback"] = callback;
			// Formatting.None keeps the whole command on one line, as the host reads one line per
			// command.
			return "js " + call.ToString(Formatting.None);
		}

		// Runs the page's call and returns the line the page then receives through the callback.
		public static string Answer(string func, params object[] args)
		{
			// The callback is named "answer", so the wait matches the page's "answer(" line.
			return App.Run(Js(func, "answer", args), "page: answer(");
		}

		// The text argument of a callback line: answer("x") gives x.
		public static string Value(string line)
		{
			int open = line.IndexOf('(');
			// The text between the first '(' and the last ')' is parsed as one JSON token. A
			// quoted string comes back unescaped.
			return (string)JToken.Parse(line.Substring(open + 1, line.LastIndexOf(')') - open - 1));
		}

		public static string Logged(Action action)
		{
			App.Start();
			string log = FSUtil.files.LogFile;
			// The start offset is the log's current length, or 0 when no log exists yet.
			long from = File.Exists(log) ? new FileInfo(log).Length : 0;
			action();
			return LogSince(from);
		}

		// The log from byte offset from on, read under the log's lock: under Mono an open reader
		// makes the app's own writes fail.
		public static string LogSince(long from)
		{
			lock (FSFileManager.logLock)
			using (FileStream f = File.OpenRead(FSUtil.files.LogFile)) {
				// If the log is now shorter than from, reading starts at its end and gives an
				// empty string instead of failing.
				f.Seek(Math.Min(from, f.Length), SeekOrigin.Begin);
				return new StreamReader(f).ReadToEnd();
			}
		}

		public static void Write(string path, string text)
		{
			// Creates any missing parent folders before writing.
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
		}
	}

	public class CoreTests
	{
		// Job 1: the customer page needs both its index.html and the configuration.
		[Theory]
		[InlineData(true, false, Page.Bootstrap)]
		[InlineData(false, true, Page.Bootstrap)]
		[InlineData(true, true, "index.html")]
		public void StartPageIsBootstrapUntilIndexAndConfigurationExist(bool index, bool config, string expect)
		{
			App.Start();
			string indexFile = FSUtil.files.DefaultRoot + "index.html", configFile = FSUtil.files.FishRoot + "initContext.json";
			try {
				if (index)
					Page.Write(indexFile, "<html></html>");
				if (config)
					Page.Write(configFile, "{\"customer\":\"t1\"}");
				string line = App.Run("js {\"func\":\"hardRestart\"}", "load: ");
				// Only when both files exist does the restart pick index.html. With either file
				// missing it stays on bootstrap.
				Assert.Contains(expect, line);
			} finally {
				File.Delete(indexFile);
				File.Delete(configFile);
				// Both files are removed and the app restarted, so later tests see the bootstrap
				// page again.
				Assert.NotNull(App.Run("js {\"func\":\"hardRestart\"}", Page.Bootstrap));
			}
		}

		// Job 1: hidden mode; the recreated activity's window is one untouchable, clear pixel.
		[Fact]
		public void HiddenModeMakesTheWindowOneUntouchablePixel()
		{
			App.Start();
			const string integrate = "/mnt/sdcard/Fish/integrate/";
			// The test records which folders existed, so finally deletes only what it made. The
			// Fish folder is removed only if it is empty.
			bool had = Directory.Exists(integrate), hadFish = Directory.Exists("/mnt/sdcard/Fish");
			try {
				App.Run(Page.Js("MainClass.activityShouldShow", null, false));
				Assert.NotNull(App.Run("js {\"func\":\"startWebView\"}", Page.Bootstrap));
				Window w = MainClass.Instance.Window;
				Assert.Equal(1, w.Attributes.Width);
				Assert.Equal(1, w.Attributes.Height);
				Assert.Equal(0f, w.Attributes.Alpha);
				Assert.True(w.Flags.HasFlag(WindowManagerFlags.NotTouchable | WindowManagerFlags.NotTouchModal));
				Assert.True(Directory.Exists(integrate));
			} finally {
				MainClass.activityShouldShow = true;
				Assert.NotNull(App.Run("js {\"func\":\"startWebView\"}", Page.Bootstrap));
				if (!had)
					Directory.Delete(integrate);
				if (!hadFish && !Directory.EnumerateFileSystemEntries("/mnt/sdcard/Fish").Any())
					Directory.Delete("/mnt/sdcard/Fish");
			}
			// Once shown again, the window width is -1, which is match-parent in Android's layout
			// parameters, instead of one pixel.
			Assert.Equal(-1, MainClass.Instance.Window.Attributes.Width);
		}

		// Job 2: an instance method through GetInstance(); its value reaches the callback.
		[Fact]
		public void PageCallRunsAnAppMethodAndTheValueReachesTheCallback()
		{
			string line = App.Run("js {\"func\":\"FSStatus.Get\",\"args\":[\"Server_running\"],\"callback\":\"show\"}", "page: show(");
			// The expected text is read from the same status object the call used, so it matches
			// whatever the server state is.
			Assert.Equal("page: show(\"" + FSUtil.currentStatus.Get("Server_running") + "\");", line);
		}

		// Bare names look in MainClass, then FSUtil; a bool parameter from JSON; void gives no callback.
		[Fact]
		public void BareNameFallsBackToFSUtilAndVoidGivesNoCallback()
		{
			string line = App.Run(Page.Js("refreshControl", "cb", false), "page: refreshControl(");
			Assert.Contains("\"Queue\":", line);
			int from = AndroidHost.OutputCount;
			App.Run(Page.Js("hardRestart", "cb"), Page.Bootstrap);
			// hardRestart returns nothing, so even with a callback named, no "cb(" line may
			// follow.
			Assert.DoesNotContain(AndroidHost.OutputSince(from), l => l.Contains("cb("));
		}

		// A static field set from one argument, converted to the field's type.
		[Theory]
		[InlineData("FSUtil.rfidWriteEnabled", "\"1\"", "True")]
		[InlineData("FSUtil.rfidWriteEnabled", "true", "True")]
		[InlineData("FSUtil.jpegQuality", "\"80\"", "80")]
		[InlineData("FSUtil.blocklist", "\"37, 38,39\"", "37|38|39")]
		[InlineData("FSUtil.blocklist", "[\"40\",41]", "40|41")]
		[InlineData("ButtonCodePage.showNumpad", "\"0\"", "False")]
		[InlineData("MainClass.rfidNextNdefWrite", "12", "12")]
		public void StaticFieldIsSetFromTextOfItsType(string func, string arg, string expect)
		{
			App.Start();
			// ButtonCodePage lives in NativeUI. The other classes are looked up as "Fish." plus
			// the part before the dot.
			Type type = func.StartsWith("ButtonCodePage") ? typeof(NativeUI.ButtonCodePage) : typeof(MainClass).Assembly.GetType("Fish." + func.Split('.')[0]);
			FieldInfo field = type.GetField(func.Split('.')[1]);
			object old = field.GetValue(null);
			try {
				App.Run("js {\"func\":\"" + func + "\",\"args\":[" + arg + "]}");
				object value = field.GetValue(null);
				// A StringCollection is joined with "|". The cases show text split at commas with
				// spaces dropped, and a JSON array taken element by element.
				string text = value is StringCollection ? string.Join("|", ((StringCollection)value).Cast<string>()) : value.ToString();
				Assert.Equal(expect, text);
			} finally {
				// The old value is restored by reflection, so a failed conversion cannot leave the
				// field changed.
				field.SetValue(null, old);
			}
		}

		// A ref parameter (the page's transaction text) goes through to the method.
		[Fact]
		public void RefParameterReachesTheMethod()
		{
			App.Start();
			string dir = FSUtil.files.TransDir;
			string[] before = Directory.GetFiles(dir);
			try {
				App.Run(Page.Js("FSRemote.queueTransaction", null, "{\"command\":\"t1_ref\"}"));
				string[] added = Directory.GetFiles(dir).Except(before).ToArray();
				// Exactly one new transaction file must appear, with the .col extension, holding
				// the text unchanged.
				Assert.Single(added);
				Assert.EndsWith(".col", added[0]);
				Assert.Equal("{\"command\":\"t1_ref\"}", File.ReadAllText(added[0]));
			} finally {
				foreach (string f in Directory.GetFiles(dir).Except(before))
					File.Delete(f);
				// The added files are deleted and the transaction state reloaded, so the queue no
				// longer counts them.
				FSUtil.files.initTransactions();
			}
		}

		// Bad input is logged and the app goes on answering.
		[Theory]
		[InlineData("{bad json", "jsCallReceived error")]
		[InlineData("[1,2]", "jsCallReceived error")]
		[InlineData("{\"args\":[]}", "no func")]
		[InlineData("{\"func\":\"NoSuchClass.get\"}", "unknown class")]
		[InlineData("{\"func\":\"AndroidHost.Print\",\"args\":[\"x\"]}", "unknown class")]
		[InlineData("{\"func\":\"noSuchMember\"}", "unknown member")]
		[InlineData("{\"func\":\"FSUtil.jpegQuality\"}", "one argument needed")]
		[InlineData("{\"func\":\"FSUtil.jpegQuality\",\"args\":[\"high\"]}", "jsCallReceived error")]
		[InlineData("{\"func\":\"setPower\",\"args\":[\"abc\"]}", "FormatException")]
		public void BadInputIsLoggedAndTheAppGoesOn(string json, string logged)
		{
			int quality = FSUtil.jpegQuality;
			int from = 0;
			// from is taken inside the action, so the output check covers only this call.
			string log = Page.Logged(() => { from = AndroidHost.OutputCount; App.Run("js " + json); });
			Assert.Contains(logged, log);
			Assert.DoesNotContain(AndroidHost.OutputSince(from), l => l.StartsWith("error") || l.StartsWith("uncaught"));
			// No case may change jpegQuality, including the one with the unconvertible "high".
			Assert.Equal(quality, FSUtil.jpegQuality);
			// A normal call with a callback afterwards shows the bridge still answers after the
			// bad input.
			Assert.NotNull(App.Run("js {\"func\":\"FSStatus.Get\",\"args\":[\"Queue\"],\"callback\":\"ok\"}", "page: ok("));
		}

		// Job 3: jsCall reaches the page at once, or waits in the queue for getKioskMessage.
		[Fact]
		public void QueuedCallsWaitForGetKioskMessage()
		{
			// The first getKioskMessage drains anything earlier tests left queued.
			App.Run("page getKioskMessage");
			try {
				App.Run(Page.Js("MainClass.queueJsCall", null, "true"));
				int from = AndroidHost.OutputCount;
				App.Run(Page.Js("jsCall", null, "one();"));
				App.Run(Page.Js("FSUtil.jsCall", null, "two();"));
				Assert.DoesNotContain(AndroidHost.OutputSince(from), l => l.StartsWith("page: "));
				// Each queued script is followed by "-n-" in order. Once fetched, the queue is
				// empty, so the next fetch returns nothing.
				Assert.Contains("one();-n-two();-n-", App.Run("page getKioskMessage", "returns: "));
				Assert.Equal("returns: ", App.Run("page getKioskMessage", "returns: "));
			} finally {
				MainClass.queueJsCall = false;
			}
			// With queueing off again, jsCall reaches the page at once.
			Assert.NotNull(App.Run(Page.Js("jsCall", null, "three();"), "page: three();"));
		}

		[Theory]
		[InlineData("url", "file:///android_asset/common/bootstrap.html", Page.Bootstrap)]
		[InlineData("str", "<p>t1</p>", "load data: <p>t1</p>")]
		[InlineData("js", "t1();", "page: t1();")]
		public void ChangePageLoadsAUrlAStringOrAScript(string type, string data, string expect)
		{
			Assert.NotNull(App.Run(Page.Js("changePage", null, type, data), expect));
		}

		// loadURL: a page of Assets/common by name, the encoder, else index.html of DefaultRoot.
		[Theory]
		[InlineData("bootstrap", "file:///android_asset/common/bootstrap.html")]
		[InlineData("encoder", "encoder.html")]
		[InlineData("/any/path/page.html", "index.html")]
		public void LoadUrlPicksCustomPageEncoderOrIndex(string url, string expect)
		{
			App.Start();
			string root = FSUtil.files.DefaultRoot;
			try {
				Page.Write(root + "encoder.html", "<html>encoder</html>");
				Page.Write(root + "index.html", "<html>index</html>");
				string line = App.Run(Page.Js("loadURL", null, url), "load: ");
				Assert.EndsWith(expect.StartsWith("file:") ? expect : "file://" + root + expect, line);
				// loadURL changes the page in the current activity and opens no other.
				Assert.Same(MainClass.Instance, AndroidHost.CurrentActivity);
			} finally {
				File.Delete(root + "encoder.html");
				File.Delete(root + "index.html");
				App.Run("js {\"func\":\"hardRestart\"}", Page.Bootstrap);
			}
		}

		// readFields tells the page the checkin state.
		[Theory]
		[InlineData(false, "returns: checkinFail();")]
		[InlineData(true, "returns: checkinSuccess();")]
		public void ReadFieldsGivesTheCheckinState(bool success, string expect)
		{
			App.Start();
			bool old = FSRemote.checkinsuccess;
			try {
				App.Run(Page.Js("FSRemote.checkinsuccess", null, success));
				Assert.Equal(expect, App.Run("page readFields", "returns: "));
			} finally {
				// checkinsuccess is restored directly, whichever state the call left it in.
				FSRemote.checkinsuccess = old;
			}
		}

		// Job 4: hardRestart and restart(false) reload the start page in the same activity.
		[Theory]
		[InlineData("{\"func\":\"hardRestart\"}")]
		[InlineData("{\"func\":\"FSUtil.restart\",\"args\":[\"0\"]}")]
		public void HardRestartReloadsTheStartPage(string json)
		{
			App.Start();
			MainClass act = MainClass.Instance;
			Assert.NotNull(App.Run("js " + json, Page.Bootstrap));
			// The activity instance must be the same before and after, because these restarts only
			// reload the page.
			Assert.Same(act, MainClass.Instance);
		}

		// startWebView on a live view (or restart(true)) recreates the activity: init runs again.
		[Theory]
		[InlineData("{\"func\":\"startWebView\"}")]
		[InlineData("{\"func\":\"FSUtil.restart\",\"args\":[true]}")]
		public void StartWebViewOnALiveViewRecreatesTheActivity(string json)
		{
			App.Start();
			MainClass old = MainClass.Instance;
			FSWebView oldView = MainClass.web_view;
			int depth = AndroidHost.Stack.Count, from = AndroidHost.OutputCount;
			Assert.NotNull(App.Run("js " + json, Page.Bootstrap));
			Assert.Contains("activity: MainClass", AndroidHost.OutputSince(from));
			Assert.NotSame(old, MainClass.Instance);
			Assert.True(old.IsFinishing);
			Assert.Same(MainClass.Instance, AndroidHost.CurrentActivity);
			Assert.Same(MainClass.Instance, FSUtil.Instance);
			// The old activity is finished and a new one takes its place, so the stack depth is
			// unchanged. MainClass.Instance, FSUtil.Instance and web_view all point at the new
			// objects.
			Assert.Equal(depth, AndroidHost.Stack.Count);
			Assert.NotSame(oldView, MainClass.web_view);
			Assert.NotNull(App.Run("js {\"func\":\"FSStatus.Get\",\"args\":[\"Queue\"],\"callback\":\"ok\"}", "page: ok("));
		}
	}
}

/*
 * Drives the app's device features through the page bridge. Each test sends calls with App.Run,
 * Page.Js or Page.Answer, then checks one of these: the shared status store, files in a per-test
 * temp folder, SQLite results or the host's output lines. The constructor starts the app and
 * snapshots both the status JSON and whether its file existed. Dispose replays that snapshot, so
 * FSUtil.currentStatus is the same after every test. Tests that use fixed paths under /mnt/sdcard
 * or the assets root first note what already existed, and their finally blocks remove only what
 * they created.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Telephony;
using Android.Views;
using Android.Views.InputMethods;
using ICSharpCode.SharpZipLib.Zip;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Fish.Tests
{
	// Jobs 8, 9, 20 and 22: the status store, the file manager, SQLite and the device controls.
	public class DeviceTests : IDisposable
	{
		/// <summary>
		/// status is the status JSON before the test and statusFile is where the status saves. temp
		/// is a fresh folder ending in "/", so file names can be appended by plain concatenation.
		/// </summary>
		readonly string status, statusFile, temp;
		readonly bool hadStatusFile;

		public DeviceTests()
		{
			// App.Start comes first so that the snapshot below is taken from the status the
			// started app holds.
			App.Start();
			status = FSUtil.currentStatus.ToJSON();
			statusFile = FSUtil.currentStatus.File;
			hadStatusFile = File.Exists(statusFile);
			// The Guid in "N" format is 32 hex digits with no hyphens, which makes the folder
			// unique for each test instance.
			temp = Path.Combine(Path.GetTempPath(), "t1" + Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(temp);
		}

		// Every test leaves the status as it found it.
		public void Dispose()
		{
			// The status is put back by writing the snapshot to a file in temp and loading it,
			// rather than setting each field by hand.
			File.WriteAllText(temp + "status", status);
			FSStatus s = FSUtil.currentStatus;
			s.Load(temp + "status");
			JObject old = JObject.Parse(status);
			// Loading resets BatteryLevel to "100" and Charging to "none", as
			// StatusSavesAndLoadsWithTheBatteryReset shows. So the snapshot's values for these two
			// are set again after the load.
			s.Set("BatteryLevel", (string)old["BatteryLevel"]);
			s.Set("Charging", (string)old["Charging"]);
			// File is pointed back at the real path after loading from the temp copy, so it does
			// not name a file in the folder deleted below.
			s.File = statusFile;
			// Only a status file that a test created is removed. File.Delete does nothing when the
			// file is absent.
			if (!hadStatusFile)
				File.Delete(statusFile);
			Directory.Delete(temp, true);
		}

		static string Answer(string value)
		{
			// Builds the exact line the host prints when the page is answered. For example,
			// Answer("10") gives page: answer("10"); and the value is inserted unescaped.
			return "page: answer(\"" + value + "\");";
		}

		[Fact]
		public void StatusSetsCountsComparesAndGivesJson()
		{
			// Initialize sets Sequence to "0". Setting it to "9" and calling Inc gives "10", which
			// IsEqual accepts while rejecting the old "9".
			App.Run(Page.Js("FSStatus.Initialize", null));
			Assert.Equal(Answer("0"), Page.Answer("FSStatus.Get", "Sequence"));
			App.Run(Page.Js("FSStatus.Set", null, "Sequence", "9"));
			App.Run(Page.Js("FSStatus.Inc", null, "Sequence"));
			Assert.Equal(Answer("true"), Page.Answer("FSStatus.IsEqual", "Sequence", "10"));
			Assert.Equal(Answer("false"), Page.Answer("FSStatus.IsEqual", "Sequence", "9"));
			JObject json = JObject.Parse(Page.Value(Page.Answer("FSStatus.ToJSON")));
			// Formatting.None gives compact JSON, so this comparison also fixes the key order. All
			// nine values are strings, including the defaults BatteryLevel "100" and Charging
			// "none".
			Assert.Equal("{\"Queue\":\"0\",\"Queue_Integration\":\"0\",\"Server_running\":\"running\",\"Event_running\":\"closed\",\"Checkins\":\"success\",\"Checkok\":\"0\",\"Sequence\":\"10\",\"BatteryLevel\":\"100\",\"Charging\":\"none\"}", json.ToString(Newtonsoft.Json.Formatting.None));
		}

		[Fact]
		public void StatusSavesAndLoadsWithTheBatteryReset()
		{
			FSStatus s = FSUtil.currentStatus;
			// These values are set directly on the status object, so only Save and Load go through
			// the bridge.
			s.Set("Sequence", "7");
			s.Set("BatteryLevel", "40");
			s.Set("Charging", "ac");
			App.Run(Page.Js("FSStatus.Save", null));
			JObject saved = JObject.Parse(File.ReadAllText(statusFile));
			Assert.Equal("40", (string)saved["BatteryLevel"]);
			Assert.Equal("ac", (string)saved["Charging"]);
			// Load hands the file's text to the page unchanged. Afterwards Sequence keeps the
			// saved 7, but BatteryLevel and Charging read "100" and "none" although the file holds
			// 40 and ac.
			Assert.Equal(File.ReadAllText(statusFile), Page.Value(Page.Answer("FSStatus.Load", statusFile)));
			Assert.Equal("7", s.Get("Sequence"));
			Assert.Equal("100", s.Get("BatteryLevel"));
			Assert.Equal("none", s.Get("Charging"));
		}

		[Fact]
		public void FilePathsHangOffTheHomeFishFolder()
		{
			FSFileManager f = FSUtil.files;
			// HOME's trailing slash is trimmed before appending. So both "/home/x" and "/home/x/"
			// give "/home/x/Fish/".
			string fish = Environment.GetEnvironmentVariable("HOME").TrimEnd('/') + "/Fish/";
			Assert.Equal(fish, f.FishRoot);
			Assert.Equal(fish, f.DefaultRoot);
			Assert.Equal(fish + "transactions/", f.TransDir);
			Assert.Equal(fish + "Event.sts", f.StatsFile);
			Assert.Equal(fish + "hlog.txt", f.LogFile);
			Assert.True(Directory.Exists(f.TransDir));
			// Only DefaultRoot is set on the new manager. reinit then derives TransDir and LogFile
			// from that root.
			FSFileManager g = new FSFileManager { DefaultRoot = temp };
			g.reinit();
			Assert.Equal(temp + "transactions/", g.TransDir);
			Assert.Equal(temp + "hlog.txt", g.LogFile);
		}

		[Fact]
		public void TransactionRingLoadsSortedStopsWhenFullAndRescans()
		{
			// With TransMax 3, the ring holds at most two entries, as the counts below show.
			FSFileManager f = new FSFileManager { TransMax = 3, TransDir = temp };
			File.WriteAllText(temp + "t_2_b.col", "b");
			File.WriteAllText(temp + "t_1_a.col", "a");
			f.initTransactions();
			Assert.Equal(2, f.getTransactionCount());
			File.WriteAllText(temp + "t_3_c.col", "c");
			// The ring already holds two entries, so this add is not counted, although the file
			// stays on disk.
			f.AddTransaction(temp + "t_3_c.col");
			Assert.Equal(2, f.getTransactionCount());
			// Loading orders by file name, so t_1_a.col comes first even though it was written
			// after t_2_b.col.
			Assert.Equal(temp + "t_1_a.col", f.getNextTransaction());
			// deleteTransaction removes the current file from disk as well as from the ring.
			f.deleteTransaction();
			Assert.False(File.Exists(temp + "t_1_a.col"));
			Assert.Equal(temp + "t_2_b.col", f.getNextTransaction());
			f.deleteTransaction();
			// The emptied ring answers null once. The next call finds t_3_c.col, which the refused
			// add left in the folder.
			Assert.Null(f.getNextTransaction());
			Assert.Equal(temp + "t_3_c.col", f.getNextTransaction());
			// Adding a path whose file was never written still counts: t_3 plus t_4 makes 2.
			f.AddTransaction(temp + "t_4_d.col");
			Assert.Equal(2, f.getTransactionCount());
		}

		// Both rings keep a null end (more .int files than fit load short of it) and count round
		// the end once the insert index wraps.
		[Fact]
		public void RingsStopShortOfTransMaxAndCountRoundTheEnd()
		{
			// Five .int files are written, but with TransMax 4 only three load, one fewer than
			// TransMax.
			for (int i = 1; i <= 5; i++)
				File.WriteAllText(temp + "i_" + i + "_x.int", "");
			FSFileManager f = new FSFileManager { TransMax = 4, TransDir = temp };
			f.initTransactions();
			Assert.Equal(3, f.getIntegrationTransactionCount());
			for (int i = 3; i <= 5; i++)
				File.Delete(temp + "i_" + i + "_x.int");
			File.WriteAllText(temp + "t_1_a.col", "a");
			File.WriteAllText(temp + "t_2_b.col", "b");
			// A new manager over two .int and two .col files goes through three steps per ring.
			// Loading gives 2, deleting one leaves 1, and two adds bring it to 3. By then the
			// insert index has wrapped past the last slot.
			f = new FSFileManager { TransMax = 4, TransDir = temp };
			f.initTransactions();
			f.deleteTransaction();
			f.deleteIntegrationTransaction();
			f.AddTransaction(temp + "t_3_c.col");
			f.AddTransaction(temp + "t_4_d.col");
			f.AddIntegrationTransaction(temp + "i_6_x.int");
			f.AddIntegrationTransaction(temp + "i_7_x.int");
			Assert.Equal(3, f.getTransactionCount());
			Assert.Equal(3, f.getIntegrationTransactionCount());
		}

		[Fact]
		public void LogFilterKeepsMatchingFieldsAndDeleteLogStartsANewLog()
		{
			// Only LogFile is set, so the log is written into temp and not into the app's folder.
			FSFileManager f = new FSFileManager { LogFile = temp + "hlog.txt" };
			f.FSLog("first", "one");
			// With the filter on, "other" is dropped and "zoneTagUpdate2" is written, so the
			// filter decides by field name.
			f.enableFilter = true;
			f.FSLog("other", "dropped");
			f.FSLog("zoneTagUpdate2", "kept");
			string log = File.ReadAllText(f.LogFile);
			Assert.Contains("first = one", log);
			Assert.Contains("zoneTagUpdate2 = kept", log);
			Assert.DoesNotContain("dropped", log);
			f.enableFilter = false;
			// The field "log" with the value "delete log" starts a new log. Its own entry is left
			// as the file's single line, in the form "...: name = value".
			f.FSLog("log", "delete log");
			Assert.EndsWith(": log = delete log", File.ReadAllLines(f.LogFile).Single());
		}

		static void Zip(string file, params string[] names)
		{
			// Each entry's content is its own name in UTF-8, so an extracted file's text shows
			// which entry produced it.
			using (ZipOutputStream zip = new ZipOutputStream(File.Create(file))) {
				foreach (string name in names) {
					zip.PutNextEntry(new ZipEntry(name));
					byte[] data = System.Text.Encoding.UTF8.GetBytes(name);
					zip.Write(data, 0, data.Length);
				}
			}
		}

		[Fact]
		public void UnzipFileSkipsParentEntries()
		{
			// Two entries climb out of the target with "..": one directly and one after a "www/"
			// prefix. Neither may land in temp, the folder just above out/.
			Zip(temp + "t.zip", "www/js/a.js", "b.txt", "../evil.txt", "www/../../evil2.txt");
			App.Run(Page.Js("FSFileManager.unzipFile", null, temp + "t.zip", temp + "out/"));
			Assert.Equal("www/js/a.js", File.ReadAllText(temp + "out/www/js/a.js"));
			Assert.Equal("b.txt", File.ReadAllText(temp + "out/b.txt"));
			Assert.False(File.Exists(temp + "evil.txt"));
			Assert.False(File.Exists(temp + "evil2.txt"));
		}

		[Fact]
		public void UnzipAssetsFileUnpacksABundledZipAndSkipsParentEntries()
		{
			// The zip is placed in the assets root for the call, and finally removes it even if a
			// call throws.
			string asset = Path.Combine(AssetManager.Root, "t1test.zip");
			try {
				Zip(asset, "x/y.txt", "../evil.txt");
				App.Run(Page.Js("FSFileManager.unzipAssetsFile", null, "t1test.zip", temp + "out/"));
				// apk.zip is not created here, so it comes from the existing assets. It must
				// unpack Kiosk.apk and BarcodeScanner.apk under apk/.
				App.Run(Page.Js("FSFileManager.unzipAssetsFile", null, "apk.zip", temp + "out/"));
			} finally {
				File.Delete(asset);
			}
			Assert.Equal("x/y.txt", File.ReadAllText(temp + "out/x/y.txt"));
			Assert.False(File.Exists(temp + "evil.txt"));
			Assert.True(File.Exists(temp + "out/apk/Kiosk.apk"));
			Assert.True(File.Exists(temp + "out/apk/BarcodeScanner.apk"));
		}

		static void Db(string file, string value)
		{
			using (SqliteConnection c = new SqliteConnection("Data Source=" + file + ";Version=3;")) {
				c.Open();
				// The script empties the table on every call, so calling Db again replaces the
				// rows instead of adding to them. The result is the parameter's name at age 31 and
				// bob at 42.
				SqliteCommand cmd = new SqliteCommand("create table if not exists people(name text, age integer); delete from people; insert into people values(@name, 31), ('bob', 42)", c);
				cmd.Parameters.AddWithValue("@name", value);
				cmd.ExecuteNonQuery();
			}
		}

		// Job 20: the page opens a database and gets a query's rows as JSON through its callback.
		[Fact]
		public void QueryRowsReachThePageAsJson()
		{
			// openDB takes a name relative to DefaultRoot, so the test database is written there.
			string db = FSUtil.files.DefaultRoot + "t1people.db";
			try {
				Db(db, "ann");
				Assert.Equal(Answer("true"), Page.Answer("SQLite.openDB", "t1people.db"));
				// A failing query logs SQLite's error text. Page.Logged captures what is logged
				// while the call runs.
				Assert.Contains("no such column", Page.Logged(() => App.Run(Page.Js("SQLite.runQuery", "answer", "select nope from people"))));
				string rows = Page.Value(Page.Answer("SQLite.runQuery", "select name, age from people order by age"));
				// Rows come back as objects keyed by column name, with age as a JSON number.
				// "order by age" fixes the row order.
				Assert.Equal("[{\"name\":\"ann\",\"age\":31},{\"name\":\"bob\",\"age\":42}]", JArray.Parse(rows).ToString(Newtonsoft.Json.Formatting.None));
			} finally {
				File.Delete(db);
			}
		}

		[Fact]
		public void OpenDBCopiesTheBundledDatabaseOnlyWhenNoLocalFileExists()
		{
			string asset = Path.Combine(AssetManager.Root, "t1bundled.db"), local = FSUtil.files.DefaultRoot + "t1bundled.db";
			try {
				Db(asset, "bundled");
				Assert.Equal(Answer("true"), Page.Answer("SQLite.openDB", "t1bundled.db"));
				Assert.True(File.Exists(local));
				// The asset changes after the first open has copied it. The second open must keep
				// the local copy, so the query still finds "bundled".
				Db(asset, "changed");
				Assert.Equal(Answer("true"), Page.Answer("SQLite.openDB", "t1bundled.db"));
				Assert.Contains("bundled", Page.Answer("SQLite.runQuery", "select name from people where age = 31"));
				// A name with neither an asset nor a local file answers false and leaves no file
				// behind.
				Assert.Equal(Answer("false"), Page.Answer("SQLite.openDB", "t1none.db"));
				Assert.False(File.Exists(FSUtil.files.DefaultRoot + "t1none.db"));
			} finally {
				File.Delete(asset);
				File.Delete(local);
			}
		}

		// Job 22: the line number names the device; without one the device id does.
		[Theory]
		[InlineData(null, "000000000000000")]
		[InlineData("5551234", "5551234")]
		public void DeviceIdAndPhoneIdComeFromTheTelephony(string line, string expect)
		{
			// deviceId is static, so it is saved here and restored in finally.
			string old = FSUtil.deviceId;
			try {
				// In the null case the device id names the device and PhoneNumber becomes
				// "UNAVAILABLE". PhoneId gets the same fifteen-digit value in both cases.
				TelephonyManager.Default.Line1Number = line;
				App.Run(Page.Js("getDeviceID", null));
				Assert.Equal(expect, FSUtil.deviceId);
				App.Run(Page.Js("getPhoneID", null));
				Assert.Equal(line ?? "UNAVAILABLE", FSUtil.currentStatus.Get("PhoneNumber"));
				Assert.Equal("000000000000000", FSUtil.currentStatus.Get("PhoneId"));
			} finally {
				TelephonyManager.Default.Line1Number = null;
				FSUtil.deviceId = old;
			}
		}

		[Fact]
		public void BatteryBroadcastLevelGoesToTheStatus()
		{
			try {
				// Level is static, so finally puts it back to 100 for later tests.
				BatteryManager.Level = 45;
				App.Run(Page.Js("updateBatteryStatus", null));
				Assert.Equal(Answer("45"), Page.Answer("FSStatus.Get", "BatteryLevel"));
			} finally {
				BatteryManager.Level = 100;
			}
		}

		[Fact]
		public void IpAddressIsTheLastIPv4OfTheOuterInterfaces()
		{
			string expect = "";
			// The test works out the expected value itself: the last IPv4 address of the
			// interfaces whose names contain none of "lo", "tun" or "sit".
			foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces().Where(n => !n.Name.Contains("lo") && !n.Name.Contains("tun") && !n.Name.Contains("sit")))
				foreach (UnicastIPAddressInformation a in n.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
					expect = a.Address.ToString();
			// An empty result fails the test instead of letting the prefix check below pass
			// trivially.
			Assert.NotEqual("", expect);
			string ip = Page.Value(Page.Answer("FSRemote.getIPAddressEx"));
			Assert.StartsWith(expect + " -- ", ip);
			// App.Run with a second argument returns the output line it waited for. Here the
			// direct run must print the same text as the bridge answer.
			Assert.Equal("returns: " + ip, App.Run("page getIPAddress", "returns: "));
		}

		[Fact]
		public void VibrateAndKeyboardReachTheDevice()
		{
			// NotNull shows that the expected device line appeared; App.Run returns null when it
			// does not.
			Assert.NotNull(App.Run(Page.Js("vibrate", null, "250"), "vibrate: 250 ms"));
			Assert.NotNull(App.Run(Page.Js("ShowKeyboard", null), "keyboard: shown"));
			Assert.True(InputMethodManager.Default.Shown);
			Assert.NotNull(App.Run(Page.Js("HideKeyboard", null), "keyboard: hidden"));
			Assert.False(InputMethodManager.Default.Shown);
		}

		[Theory]
		[InlineData("back")]
		[InlineData("menu")]
		[InlineData("home")]
		[InlineData("enter")]
		public void KeysAreSwallowedAndMainClassStays(string key)
		{
			MainClass act = MainClass.Instance;
			// Each key must be reported as handled. After the host idles, the same MainClass must
			// still be current and not finishing.
			Assert.EndsWith(": handled=True", App.Run("key " + key, "key "));
			AndroidHost.Idle();
			Assert.Same(act, AndroidHost.CurrentActivity);
			Assert.False(act.IsFinishing);
		}

		// On a tap tower a wifi marker wins over an ethernet one; elsewhere nothing is written.
		[Theory]
		[InlineData(true, "use.wifi", "restart.wifi")]
		[InlineData(true, "use.ethernet", "restart.ethernet")]
		[InlineData(true, "use.wifi use.ethernet", "restart.wifi")]
		[InlineData(true, "", "")]
		[InlineData(false, "use.wifi", "")]
		public void ResetNetworkWritesTheRestartMarkerOnATapTower(bool tower, string markers, string expect)
		{
			// The two use markers are in the sdcard root and the two restart markers in Fish.
			// Their prior existence is recorded so finally deletes only new ones.
			string[] files = { "/mnt/sdcard/use.wifi", "/mnt/sdcard/use.ethernet", "/mnt/sdcard/Fish/restart.wifi", "/mnt/sdcard/Fish/restart.ethernet" };
			bool[] had = files.Select(File.Exists).ToArray();
			bool hadFish = Directory.Exists("/mnt/sdcard/Fish");
			Directory.CreateDirectory("/mnt/sdcard/Fish");
			try {
				// Restart markers are cleared so each case starts without them.
				File.Delete(files[2]);
				File.Delete(files[3]);
				foreach (string m in markers.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
					File.WriteAllText("/mnt/sdcard/" + m, "");
				App.Run(Page.Js("MainClass.isTapTower", null, tower));
				int from = AndroidHost.OutputCount;
				App.Run(Page.Js("resetNetwork", null));
				// Take the case with both markers on a tower: only restart.wifi and the "wifi:
				// enabled" line appear. The empty-marker case and the non-tower case write neither
				// file.
				Assert.Equal(expect == "restart.wifi", File.Exists(files[2]));
				Assert.Equal(expect == "restart.ethernet", File.Exists(files[3]));
				Assert.Equal(expect == "restart.wifi", AndroidHost.OutputSince(from).Contains("wifi: enabled"));
				// reconnectingInternet must be false once resetNetwork has returned.
				Assert.False(FSUtil.reconnectingInternet);
			} finally {
				MainClass.isTapTower = false;
				for (int i = 0; i < files.Length; i++)
					if (!had[i])
						File.Delete(files[i]);
				if (!hadFish && !Directory.EnumerateFileSystemEntries("/mnt/sdcard/Fish").Any())
					Directory.Delete("/mnt/sdcard/Fish");
			}
		}

		[Fact]
		public void ShellCommandOutputIsLoggedAndAFailureToo()
		{
			string log = Page.Logged(() => App.Run(Page.Js("runShellCommand", null, "/bin/hostname", "")));
			// The empty argument string leaves two spaces between the program and "=".
			Assert.Contains("runShellCommand /bin/hostname  = " + System.Net.Dns.GetHostName(), log);
			Assert.Contains("runShellCommand error", Page.Logged(() => App.Run(Page.Js("runShellCommand", null, "/no/such/program", ""))));
			// Arguments go to the program, and output larger than a pipe holds is read whole.
			log = Page.Logged(() => {
				// The call runs on its own thread so a hang fails the 20 s Join instead of
				// blocking. seq 1 20000 prints 108,894 bytes, well past a 64 KiB pipe buffer.
				System.Threading.Thread call = new System.Threading.Thread(() => App.Run(Page.Js("runShellCommand", null, "/usr/bin/seq", "1 20000")));
				call.Start();
				Assert.True(call.Join(20000));
			});
			Assert.Contains("runShellCommand /usr/bin/seq 1 20000 = 1\n2\n", log);
		}

		[Fact]
		public void StateCheckFileAndPurgedPictures()
		{
			const string check = "/mnt/sdcard/stateCheck.txt", pictures = "/mnt/sdcard/Android/data/Fish.common/files/pictures/pictures/";
			// Only a check file the test created is removed. If /mnt/sdcard/Android was absent
			// before, the whole tree the test created is deleted.
			bool hadCheck = File.Exists(check), hadAndroid = Directory.Exists("/mnt/sdcard/Android");
			try {
				App.Run(Page.Js("issueStateCheck", null));
				Assert.Equal("valid", File.ReadAllText(check));
				// Page.Write creates the picture that purgePictures must then delete.
				Page.Write(pictures + "t1.jpg", "x");
				App.Run(Page.Js("purgePictures", null));
				Assert.False(File.Exists(pictures + "t1.jpg"));
			} finally {
				if (!hadCheck)
					File.Delete(check);
				if (!hadAndroid)
					Directory.Delete("/mnt/sdcard/Android", true);
			}
		}

		[Theory]
		[InlineData("7", 7)]
		[InlineData("", 5)]
		public void SetPowerStoresTheLevelAndIgnoresEmpty(string power, int expect)
		{
			int old = MainClass.miniMePower;
			try {
				// miniMePower starts at 5 so the empty case can show it unchanged: "7" stores 7
				// and "" leaves 5.
				MainClass.miniMePower = 5;
				App.Run(Page.Js("setPower", null, power));
				Assert.Equal(expect, MainClass.miniMePower);
			} finally {
				MainClass.miniMePower = old;
			}
		}

		// callFinish ends MainClass; the launcher started again comes up with the start page.
		[Fact]
		public void CallFinishEndsMainClassAndItStartsAgainCleanly()
		{
			MainClass old = MainClass.Instance;
			App.Run(Page.Js("callFinish", null));
			Assert.True(old.IsFinishing);
			// After callFinish, no MainClass may remain on the activity stack.
			Assert.DoesNotContain(AndroidHost.Stack.ToArray(), a => a is MainClass);
			// The output count is taken before the restart, so the waits below see only the new
			// launch's lines.
			int from = AndroidHost.OutputCount;
			AndroidHost.Application.StartActivity(new Intent(AndroidHost.Application, typeof(MainClass)));
			Assert.NotNull(AndroidHost.WaitForOutput(from, Page.Bootstrap));
			AndroidHost.Idle();
			// No "uncaught" line may appear during the relaunch.
			Assert.DoesNotContain(AndroidHost.OutputSince(from), l => l.StartsWith("uncaught"));
			Assert.Same(MainClass.Instance, AndroidHost.CurrentActivity);
			Assert.Single(AndroidHost.Stack.ToArray().OfType<MainClass>());
			// A raw js request in JSON with callback "ok" must be answered through page: ok( on
			// the new instance.
			Assert.NotNull(App.Run("js {\"func\":\"FSStatus.Get\",\"args\":[\"Queue\"],\"callback\":\"ok\"}", "page: ok("));
		}
	}
}

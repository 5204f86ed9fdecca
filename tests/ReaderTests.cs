using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Android.Hardware.Usb;
using Android.Nfc;
using Android.Nfc.Tech;
using Host;
using Xunit;

namespace Fish.Tests
{
	// The page's way of asking for reads: settings and calls through the bridge.
	static class Rfid
	{
		public static void Js(string func, params string[] args)
		{
			App.Run(Page.Js(func, null, args));
		}

		public static void Ask(string mode, string blocks)
		{
			Js("startRfid", blocks);
			Js("FSUtil.rfidMode", mode);
			Js("FSUtil.rfidPending", "true");
		}

		public static string Wait(int from, string text, int ms = 15000)
		{
			return AndroidHost.WaitForOutput(from, text, ms);
		}
	}

	[CollectionDefinition("TapTower")]
	public class TapTowerCollection : ICollectionFixture<TapTower> { }

	// The reader stand-in on 127.0.0.1:2020 and KioskReader's thread, shared by the reader and
	// native-UI tests; at the end the thread is stopped and the reader's state put back.
	public class TapTower : IDisposable
	{
		static readonly FieldInfo instance = typeof(KioskReader).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);

		public TapTower()
		{
			App.Start();
			ReaderService.Start(2020, FSUtil.files.DefaultRoot + "restart.rfid");
		}

		// The reader as FSUtil.init starts it on a tap tower (the native-UI test may have started it
		// already). Zone management here only hurries the init ACKs.
		public static void Connect()
		{
			MainClass.isTapTower = true;
			if (instance.GetValue(null) == null) {
				FSUtil.zoneManagement = true;
				KioskReader.GetInstance().start();
			}
			Assert.True(AndroidHost.WaitFor(() => KioskReader.lowLevelInit, 60000));
			Quiet();
		}

		// No tag on the reader, no request, nothing latched.
		public static void Quiet()
		{
			ReaderService.RemoveTag(null);
			ReaderService.Stall = false;
			ReaderService.Heartbeats = true;
			FSUtil.rfidPending = false;
			FSUtil.rfidMode = "";
			FSUtil.zoneManagement = false;
			Thread.Sleep(3 * KioskReader.scanInterval);
			KioskReader.foundTag = KioskReader.waitingForRW = KioskReader.waitingForRead = false;
			KioskReader.blockIndex = KioskReader.hfmsgcount = 0;
			KioskReader.blockStrMulti = KioskReader.blocks = MainClass.blocksStr = FSUtil.lastRfid = "";
		}

		public void Dispose()
		{
			KioskReader reader = (KioskReader)instance.GetValue(null);
			if (reader != null) {
				Thread input = (Thread)typeof(KioskReader).GetField("input", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(reader);
				input.Abort();
				input.Join(5000);
				instance.SetValue(null, null);
				if (KioskReader.mSocketChannel != null)
					KioskReader.mSocketChannel.Close();
			}
			Quiet();
			ReaderService.Stop();
			KioskReader.myInstance = null;
			KioskReader.mSocketChannel = null;
			KioskReader.commands = new StringCollection();
			KioskReader.lowLevelInit = KioskReader.sequenceCommands = KioskReader.inRfidAuto = KioskReader.inSelectedTag = false;
			KioskReader.requestReconnect = KioskReader.uhfTestEnabled = KioskReader.requestedAutoAuto = KioskReader.nativeUI = false;
			KioskReader.sequencedCommandOutstanding = KioskReader.restartWaitTime = KioskReader.lastCheckTime = 0;
			KioskReader.heartbeatCount = 10;
			KioskReader.nonheart = KioskReader.timedOutCommands = 0;
			KioskReader.rawMessageString = KioskReader.queueStr = KioskReader.lastTag = KioskReader.lastKioskCmd = "";
			KioskReader.simulationStart = false;
			KioskReader.simActiveLongTags.Clear();
			MainClass.isTapTower = false;
			System.IO.File.Delete(FSUtil.files.DefaultRoot + "restart.rfid");
			System.IO.File.Delete(FSUtil.files.DefaultRoot + "restarted.rfid");
		}
	}

	// Job 10: the tap-tower reader, then the rules it rests on.
	[Collection("TapTower")]
	public class KioskReaderTests : IDisposable
	{
		const string Hf = "E0040150AABB0010", Uhf = "E2801160600002040000AB01";

		public KioskReaderTests() { TapTower.Connect(); }

		public void Dispose() { TapTower.Quiet(); }

		static int Commands()
		{
			lock (ReaderService.Commands) return ReaderService.Commands.Count;
		}

		static string[] CommandsSince(int n)
		{
			lock (ReaderService.Commands) return ReaderService.Commands.Skip(n).Where(c => c != "HF READ").ToArray();
		}

		// A write asked for with the tag still there goes out at once, not after the watchdog.
		[Fact]
		public void TagInTagModeGivesRfidReadThenAWriteGoesOut()
		{
			Rfid.Js("FSUtil.rfidMode", "tag");
			Rfid.Js("FSUtil.rfidPending", "true");
			int from = AndroidHost.OutputCount;
			ReaderService.PutTag(Hf, false);
			Assert.NotNull(Rfid.Wait(from, "page: rfidRead(\"" + Hf + "\");"));
			Assert.False(FSUtil.rfidPending);
			Thread.Sleep(2 * KioskReader.scanInterval);
			from = AndroidHost.OutputCount;
			Rfid.Ask("write", "22=0BADF00D");
			Assert.Equal("page: fs_tag.flushFieldsCallback(\"" + Hf + ";True\");", Rfid.Wait(from, "flushFieldsCallback", 2500));
		}

		// Each block is written (HF WB with the word's bytes swapped by endianAdj) and read back
		// before the next; then both are read.
		[Fact]
		public void TwoBlockWriteThenReadComeBackThroughFsTag()
		{
			int from = AndroidHost.OutputCount, n = Commands();
			Rfid.Ask("write", "04=11223344,05=55667788");
			ReaderService.PutTag(Hf, false);
			Assert.Equal("page: fs_tag.flushFieldsCallback(\"" + Hf + ";True\");", Rfid.Wait(from, "flushFieldsCallback"));
			Assert.Equal(new[] { "HF WB 04 1 44332211", "HF RB 04 1", "HF WB 05 1 88776655", "HF RB 05 1" }, CommandsSince(n));
			from = AndroidHost.OutputCount;
			Rfid.Ask("read", "04,05");
			Assert.Equal("page: fs_tag.readFieldsCallback(\"" + Hf + "\",\"04=11223344,05=55667788\");", Rfid.Wait(from, "readFieldsCallback"));
		}

		// A write whose reply never comes times out as a failure; one whose read-back differs
		// (the reader answers in upper case) fails and ends the sequence at that block.
		[Theory]
		[InlineData(true, "E0040150AABB0011", "04=11223344,05=55667788", "00000000")]
		[InlineData(false, "E0040150AABB0012", "04=aabbccdd,05=55667788", "DDCCBBAA")]
		public void FailedWriteGivesFalse(bool stall, string tag, string blocks, string block4)
		{
			ReaderService.Stall = stall;
			int from = AndroidHost.OutputCount;
			Rfid.Ask("write", blocks);
			ReaderService.PutTag(tag, false);
			Assert.Equal("page: fs_tag.flushFieldsCallback(\"" + tag + ";False\");", Rfid.Wait(from, "flushFieldsCallback"));
			Assert.Equal(block4, ReaderService.Block(tag, 4));
			Assert.Equal("00000000", ReaderService.Block(tag, 5));
		}

		// A read that fails at a later block (past the tag's 64) ends there; the next read starts
		// at its own first block.
		[Fact]
		public void FailedLaterBlockEndsTheReadAndTheNextStartsAtItsFirst()
		{
			int from = AndroidHost.OutputCount;
			Rfid.Ask("read", "04,40");
			ReaderService.PutTag(Hf, false);
			Assert.Equal("page: fs_tag.readFieldsCallback(\"" + Hf + "\",\"04,40=\");", Rfid.Wait(from, "readFieldsCallback"));
			from = AndroidHost.OutputCount;
			Rfid.Ask("read", "06,07");
			Assert.Equal("page: fs_tag.readFieldsCallback(\"" + Hf + "\",\"06=00000000,07=00000000\");", Rfid.Wait(from, "readFieldsCallback"));
		}

		// A read that times out is not answered; the request stays for the next try.
		[Fact]
		public void StalledReadStaysPendingUntilTheReaderAnswers()
		{
			ReaderService.Stall = true;
			int from = AndroidHost.OutputCount;
			Rfid.Ask("read", "06");
			ReaderService.PutTag(Hf, false);
			Thread.Sleep(5000);
			Assert.True(FSUtil.rfidPending);
			Assert.Null(AndroidHost.WaitForOutput(from, "readFieldsCallback", 0));
			ReaderService.Stall = false;
			Assert.NotNull(Rfid.Wait(from, "page: fs_tag.readFieldsCallback(\"" + Hf + "\",\"06=00000000\");"));
		}

		// Zone management hands the reader's lines to the page, escaped for a quoted string;
		// rfidSocketCommand sends the page's commands ("%%" joins several, a second RFID AUTO is
		// dropped).
		[Fact]
		public void ZoneManagementGivesThePageTheReadersLines()
		{
			ReaderService.PutTag(Uhf, true);
			Rfid.Js("FSUtil.zoneManagement", "true");
			int from = AndroidHost.OutputCount, n = Commands();
			Rfid.Js("rfidSocketCommand", "RFID AUTO%%RFID AUTO%%SET NOTE it's \"q\" <b \\");
			try {
				Assert.StartsWith("page: uhfTagsFoundProcess('", Rfid.Wait(from, "@" + Uhf + ",A2,1,96-%%-"));
				Assert.StartsWith("page: uhfTagsFoundProcess('", Rfid.Wait(from, @"SET NOTE it\'s \""q\"" \x3Cb \\;ACK-%%-"));
				Assert.Equal(new[] { "RFID AUTO", "SET NOTE it's \"q\" <b \\" }, CommandsSince(n));
			} finally {
				Rfid.Js("rfidSocketCommand", "RFID STOP");
			}
		}

		// Line splitting: a second's reports of 60 tags overflow the 2048-byte receive buffer; a
		// line cut by a receive is kept for the next, so every report reaches the page whole.
		[Fact]
		public void LinesCutByAReceiveArriveWhole()
		{
			string[] ids = Enumerable.Range(0, 60).Select(i => "E28011606000020400" + i.ToString("X6")).ToArray();
			foreach (string id in ids)
				ReaderService.PutTag(id, true);
			Rfid.Js("FSUtil.zoneManagement", "true");
			int from = AndroidHost.OutputCount;
			Rfid.Js("rfidSocketCommand", "RFID AUTO");
			Thread.Sleep(3500);
			Rfid.Js("rfidSocketCommand", "RFID STOP");
			string all = string.Concat(AndroidHost.OutputSince(from).Where(l => l.StartsWith("page: uhfTagsFoundProcess(")));
			string[] found = Regex.Matches(all, @"\]@([^,]*),A2,1,96-%%-").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
			Assert.True(found.Length >= 120, found.Length.ToString());
			Assert.Equal(Regex.Matches(all, "@").Count, found.Length);
			Assert.Equal(ids, found.Distinct().OrderBy(id => id));
		}

		// A blank line in a receive that ends mid-line is no line end: the cut line waits for the
		// rest, and no line reaches the page twice.
		[Fact]
		public void BlankLineBeforeACutLineIsNotTakenForItsEnd()
		{
			Rfid.Js("FSUtil.zoneManagement", "true");
			ReaderService.Heartbeats = false;
			Thread.Sleep(1200);
			int from = AndroidHost.OutputCount;
			ReaderService.SendRaw("[t]@AAA1,A2,1,96\n\n[t]@AAA2");
			Thread.Sleep(4 * KioskReader.scanInterval);
			ReaderService.SendRaw(",A2,1,96\n");
			Assert.NotNull(Rfid.Wait(from, "]@AAA2,A2,1,96-%%-", 5000));
			string all = string.Concat(AndroidHost.OutputSince(from).Where(l => l.StartsWith("page: uhfTagsFoundProcess(")));
			Assert.Single(Regex.Matches(all, "@AAA1,").Cast<Match>());
			Assert.DoesNotContain("@AAA2-%%-", all);
		}

		// Heartbeats stop: the reader is restarted and the page told lowLevelFail(); once it is back
		// the init commands go out one at a time, each after the last one's ACK, until the
		// METADATA2 reply gives lowLevelInit(). The 20 s check is brought forward.
		[Fact]
		public void HeartbeatLossReconnectsAndInitsAgain()
		{
			ReaderService.Heartbeats = false;
			Thread.Sleep(1500);
			int from = AndroidHost.OutputCount, n = Commands();
			KioskReader.heartbeatCount = 0;
			KioskReader.lastCheckTime = 1;
			Assert.NotNull(Rfid.Wait(from, "page: lowLevelFail();", 5000));
			ReaderService.Heartbeats = true;
			Assert.True(AndroidHost.WaitFor(() => CommandsSince(n).Length > 0, 60000));
			Assert.NotNull(Rfid.Wait(from, "page: lowLevelInit();", 5000));
			Assert.Equal(new[] { "SET HEARTBEATTIMER 1", "SET HEARTBEAT ENABLED", "SET SESSIONVAL 0", "SET MEMBANK USER", "SET ADDR 00", "SET READWORDCOUNT 2", "SET TAGMETADATA2 DATA" }, CommandsSince(n));
		}

		// UHF test: a check window with heartbeats and no other line asks for RFID AUTO.
		[Fact]
		public void QuietWindowInUhfTestAsksForRfidAuto()
		{
			Rfid.Js("rfidSocketCommand", "RFID STOP");
			Rfid.Js("KioskReader.enableUhfTest");
			try {
				KioskReader.requestedAutoAuto = false;
				Thread.Sleep(1000);
				KioskReader.nonheart = KioskReader.heartbeatCount = 0;
				Thread.Sleep(3200);
				int n = Commands();
				KioskReader.lastCheckTime = 1;
				Assert.True(AndroidHost.WaitFor(() => CommandsSince(n).Contains("RFID AUTO"), 5000));
			} finally {
				Rfid.Js("KioskReader.disableUhfTest");
				Rfid.Js("rfidSocketCommand", "RFID STOP");
				KioskReader.requestedAutoAuto = false;
			}
		}

		// Zone simulation with fixed draws (max = min + 1): ids are the base and the draw in hex,
		// 24 characters in all. Long-reach tags are reported until their dwell ends, the short one
		// once; none once the simulation is over, or once it is stopped.
		[Fact]
		public void ZoneSimulationReportsTagsUntilItEnds()
		{
			Rfid.Js("FSUtil.zoneManagement", "true");
			int from = AndroidHost.OutputCount;
			Rfid.Js("KioskReader.startSimulation", "2500", "AAAA", "200", "201", "400", "401", "BBBB", "300", "301");
			Assert.NotNull(Rfid.Wait(from, "]@AAAA000000000000000000C8,A1,1,96-%%-", 5000));
			Assert.NotNull(Rfid.Wait(from, "]@BBBB0000000000000000012C,A4,1,96-%%-", 5000));
			Assert.True(AndroidHost.WaitFor(() => !KioskReader.simulationStart, 5000));
			Assert.Empty(KioskReader.simActiveLongTags);
			from = AndroidHost.OutputCount;
			Thread.Sleep(2500);
			Assert.Null(AndroidHost.WaitForOutput(from, "@AAAA", 0));
			Rfid.Js("KioskReader.startSimulation", "60000", "CCCC", "200", "201", "60000", "60001", "DDDD", "60000", "60001");
			Assert.NotNull(Rfid.Wait(from, "]@CCCC", 5000));
			Rfid.Js("KioskReader.stopSimulation");
			Thread.Sleep(500);
			from = AndroidHost.OutputCount;
			Thread.Sleep(2500);
			Assert.Null(AndroidHost.WaitForOutput(from, "@CCCC", 0));
		}
	}

	// Jobs 11 and 12: the MiniMe USB reader and the MiniMe service over UDP.
	public class MiniMeTests : IDisposable
	{
		const string Epc = "300833B2DDD9014000000001", Epc2 = "300833B2DDD9014000000002", Svc = "3000AABB";
		readonly bool useMiniMe;
		MiniMeDevice device;

		public MiniMeTests()
		{
			App.Start();
			useMiniMe = MainClass.useMiniMe;
		}

		public void Dispose()
		{
			if (device != null) {
				device.RemoveTag(Epc);
				device.RemoveTag(Epc2);
				App.Run("usb detach minime");
				AndroidHost.WaitFor(() => !MainClass.miniMeConnected);
			}
			MainClass.pauseMiniMe = false;
			MainClass.useMiniMe = useMiniMe;
			MainClass.miniMePower = 5;
			FSUtil.rfidPending = false;
			FSUtil.rfidMode = MainClass.blocksStr = FSUtil.lastRfid = "";
		}

		// loadApk of a minime apk starts the built-in reader; attached, it gets permission and is
		// set to the saved power level.
		void Attach(int power)
		{
			Rfid.Js("MainClass.miniMePower", power.ToString());
			Rfid.Js("loadApk", "minime.apk");
			Assert.NotNull(MainClass.internalMiniMe);
			Assert.NotNull(App.Run("usb attach minime", "usb: permission granted"));
			device = Devices.MiniMe;
			Assert.True(AndroidHost.WaitFor(() => MainClass.miniMeConnected && device.PowerLevel == power));
		}

		[Fact]
		public void AttachedReaderGivesTagIdThenWritesAndReadsBlocks37And38()
		{
			Attach(7);
			Rfid.Js("FSUtil.rfidMode", "tag");
			Rfid.Js("FSUtil.rfidPending", "true");
			Assert.NotNull(App.Run("tag " + Epc, "page: rfidRead(\"" + Epc + "\");"));
			int from = AndroidHost.OutputCount;
			Rfid.Ask("write", "37=7B227300,38=22220000");
			Assert.NotNull(Rfid.Wait(from, "page: fs_tag.flushFieldsCallback(\"" + Epc + ";True\");", 20000));
			Assert.Equal(new ushort[] { 0x7B22, 0x7300, 0x2222, 0 }, device.User(Epc).Skip(74).Take(4));
			from = AndroidHost.OutputCount;
			Rfid.Ask("read", "37,38");
			Assert.NotNull(Rfid.Wait(from, "page: fs_tag.readFieldsCallback(\"" + Epc + "\",\"37=7B227300,38=22220000\");", 20000));
			Rfid.Js("setPower", "9");
			Assert.Equal(9, device.PowerLevel);
			App.Run("usb detach minime");
			Assert.True(AndroidHost.WaitFor(() => !MainClass.miniMeConnected));
		}

		// Caller block N is words 2N and 2N+1. A write is judged by reading back 8 hex digits a
		// block, in either case; data of 4 hex digits or fewer is not written; where one entry's
		// data runs into the next entry's block, that entry's data is written there; a word is
		// padded with 0; a read with no tag fails with the reader's status.
		[Fact]
		public void BlocksMapToWordPairsAndWritesAreReadBack()
		{
			Attach(5);
			MainClass.pauseMiniMe = true;
			Thread.Sleep(1500);
			MiniMe mm = MainClass.internalMiniMe;
			ushort[] user = device.User(Epc2);
			device.PutTag(Epc2);
			Assert.True(mm.writeBlocks("40=11112222"));
			Assert.Equal(new ushort[] { 0x1111, 0x2222 }, user.Skip(80).Take(2));
			Assert.Equal("40=11112222", mm.readBlocks("40"));
			Assert.True(mm.writeBlocks("41=aaaabbbb"));
			Assert.Equal(new ushort[] { 0xAAAA, 0xBBBB }, user.Skip(82).Take(2));
			Assert.False(mm.writeBlocks("42=12"));
			Assert.Equal(0, user[84]);
			Assert.True(mm.writeBlocks("43=1111222233334444,44=5555666677778888"));
			Assert.Equal(new ushort[] { 0x1111, 0x2222, 0x5555, 0x6666, 0x7777, 0x8888 }, user.Skip(86).Take(6));
			mm.writeBlock(90, "7b2");
			Assert.Equal(0x7B20, user[90]);
			device.RemoveTag(Epc2);
			Assert.Equal("error RFID_ERROR_18K6C_NOREPLY", mm.readBlock(90));
			Assert.Equal("", mm.readBlocks("45"));
		}

		// Detaches: another device's (the camera) leaves the reader connected and reading; one
		// before any reader was connected throws nothing.
		[Fact]
		public void CameraDetachLeavesTheReaderReading()
		{
			typeof(UsbCommunication).GetField("mThread", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			Assert.False(new UsbCommunication().setUsbInterface(null, null));
			Attach(5);
			string folder = Path.Combine(Path.GetTempPath(), "t5cam" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			try {
				App.Run("usb attach camera " + folder, "usb: attached");
				long start = new FileInfo(FSUtil.files.LogFile).Length;
				Func<string> logged = () => Page.LogSince(start);
				App.Run("usb detach camera", "usb: detached");
				Assert.True(AndroidHost.WaitFor(() => logged().Contains("USB detached")));
				Thread.Sleep(500);
				Assert.DoesNotContain("disconnected", logged());
				Assert.True(MainClass.miniMeConnected);
				Rfid.Js("FSUtil.rfidMode", "tag");
				Rfid.Js("FSUtil.rfidPending", "true");
				Assert.NotNull(App.Run("tag " + Epc, "page: rfidRead(\"" + Epc + "\");"));
			} finally {
				if (Devices.Camera != null)
					App.Run("usb detach camera");
				Directory.Delete(folder, true);
			}
		}

		// The page's request goes out as "mode;blocks" on UDP 11000; the replies on 11001 reach
		// the page.
		[Fact]
		public void ServiceGetsModeAndBlocksAndItsRepliesReachThePage()
		{
			MiniMeService.Start();
			try {
				MiniMeService.PutTag(Svc);
				Rfid.Js("MiniMeRemote.GetInstance");
				Thread.Sleep(500);
				Rfid.Js("FSUtil.rfidMode", "write");
				Rfid.Js("FSUtil.rfidPending", "true");
				int from = AndroidHost.OutputCount;
				Rfid.Js("MiniMeRemote.startRfid", "37=7B227300");
				Assert.NotNull(Rfid.Wait(from, "page: fs_tag.flushFieldsCallback(\"" + Svc + ";True\");"));
				Rfid.Js("FSUtil.rfidMode", "read");
				Rfid.Js("FSUtil.rfidPending", "true");
				from = AndroidHost.OutputCount;
				Rfid.Js("MiniMeRemote.startRfid", "37");
				Assert.NotNull(Rfid.Wait(from, "page: fs_tag.readFieldsCallback(\"" + Svc + "\",\"37=7B227300\");"));
				lock (MiniMeService.Requests)
					Assert.Equal(new[] { "write;37=7B227300", "read;37" }, MiniMeService.Requests.Skip(MiniMeService.Requests.Count - 2));
			} finally {
				MiniMeService.RemoveTag();
				MiniMeService.Stop();
			}
		}
	}

	// Job 13: NFC tags through NFCUtil and MainClass.rfidRead.
	public class NfcTests : IDisposable
	{
		const string Id = "E0040150C0FFEE01";

		public NfcTests() { App.Start(); }

		public void Dispose()
		{
			if (AndroidHost.CurrentActivity is NFCUtil)
				AndroidHost.Invoke(() => AndroidHost.CurrentActivity.Finish());
			AndroidHost.WaitFor(() => AndroidHost.CurrentActivity is MainClass);
			FSUtil.rfidPending = FSUtil.rfidWritePending = FSUtil.rfidWriteEnabled = false;
			FSUtil.rfidHoldIntent = FSUtil.lastRfid = "";
			FSUtil.blocklist = new StringCollection();
			MainClass.rfidUseNdef = MainClass.rfidHolding = false;
			MainClass.rfidNextNdefWrite = "test me";
			MainClass.rfidLastNdefRead = "";
		}

		// The tag is tapped; returns the line the page receives, once the tag activity is done.
		static string Tap(string id, string expect)
		{
			string line = App.Run("nfc " + id, expect);
			Assert.True(AndroidHost.WaitFor(() => AndroidHost.CurrentActivity is MainClass));
			return line;
		}

		[Fact]
		public void RequestedTapGivesRfidReadAndUnrequestedTapIsDropped()
		{
			int from = AndroidHost.OutputCount;
			Assert.NotNull(Tap(Id, "activity: NFCUtil"));
			AndroidHost.Idle();
			Assert.Null(AndroidHost.WaitForOutput(from, "rfidRead(", 0));
			Rfid.Js("FSUtil.rfidPending", "true");
			Assert.NotNull(Tap(Id, "page: rfidRead(\"" + Id + "\");"));
			Assert.False(FSUtil.rfidPending);
		}

		// Writes only with rfidWriteEnabled, each block read back; the first failing block (64 is
		// past the tag's end) ends the write. A read stops at the first block that fails.
		[Theory]
		[InlineData("E0040150C0FFEE02", true, "4=11223344,5=AABBCCDD", "True", "4,5", "4=11223344,5=aabbccdd")]
		[InlineData("E0040150C0FFEE03", false, "4=11223344", "False", "4", "4=00000000")]
		[InlineData("E0040150C0FFEE04", true, "64=11223344,4=55667788", "False", "4,64,5", "4=00000000,64=,5=")]
		public void BlockWriteThenRead(string id, bool enabled, string write, string ok, string read, string blocks)
		{
			Rfid.Js("FSUtil.blocklist", write);
			Rfid.Js("FSUtil.rfidWritePending", "true");
			Rfid.Js("FSUtil.rfidWriteEnabled", enabled.ToString());
			Rfid.Js("FSUtil.rfidPending", "true");
			Assert.Equal("page: fs_tag.flushFieldsCallback(\"" + id + ";" + ok + "\");", Tap(id, "page: fs_tag.flushFieldsCallback("));
			Rfid.Js("FSUtil.blocklist", read);
			Rfid.Js("FSUtil.rfidPending", "true");
			Assert.Equal("page: fs_tag.readFieldsCallback(\"" + id + "\",\"" + blocks + "\");", Tap(id, "page: fs_tag.readFieldsCallback("));
		}

		// With NDEF a tap writes rfidNextNdefWrite as a text record (language length, "en", text)
		// and hands on the text the tag held, so the next tap reads what this one wrote.
		[Fact]
		public void NdefTextWrittenByOneTapIsReadByTheNext()
		{
			const string id = "E0040150C0FFEE05";
			Rfid.Js("MainClass.rfidUseNdef", "true");
			Rfid.Js("MainClass.rfidNextNdefWrite", "hello");
			Rfid.Js("FSUtil.rfidPending", "true");
			int from = AndroidHost.OutputCount;
			Assert.NotNull(Tap(id, "page: rfidRead(\"" + id + "\");"));
			Assert.Null(AndroidHost.WaitForOutput(from, "page: rfidReadNdef", 0));
			Assert.Equal(new byte[] { 2, (byte)'e', (byte)'n', (byte)'h', (byte)'e', (byte)'l', (byte)'l', (byte)'o' }, Ndef.Get(Tag.Create(id)).CachedNdefMessage.GetRecords()[0].GetPayload());
			Rfid.Js("FSUtil.rfidPending", "true");
			Assert.NotNull(Tap(id, "page: rfidReadNdef(\"hello\");"));
		}

		// Hold: even an unrequested tap is read, to fs_tag.rfidRead, and the tag stays open.
		[Fact]
		public void HoldKeepsTheTagOpen()
		{
			Rfid.Js("FSUtil.rfidHoldIntent", "hold");
			Assert.NotNull(App.Run("nfc " + Id, "page: fs_tag.rfidRead(\"" + Id + "\");"));
			AndroidHost.Idle();
			Assert.IsType<NFCUtil>(AndroidHost.CurrentActivity);
			Assert.True(MainClass.rfidHolding);
		}
	}
}

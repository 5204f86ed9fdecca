/*
 * Tests FSRemote's checkins, transaction queue and integration requests by driving it through page
 * calls and an in-process Backend listening on a free loopback port. They then check what the
 * Backend received, which files remain in TransDir, and which page output lines appeared. The
 * constructor saves the checkin fields, starts the Backend, clears its received list and points
 * initContext.json at it. Dispose deletes that config, waits for both sender flags to clear, stops
 * the Backend, and restores or resets the shared static state so the next test starts from the
 * same baseline.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Android.App;
using Newtonsoft.Json;
using Xunit;
using Backend = Host.Backend;

namespace Fish.Tests
{
	// Jobs 5-7: checkins, the transaction queue and integration requests, sent by the FSRemote
	// timers (1 s ticks) to the backend stand-in named by FishRoot/initContext.json.
	public class ServerTests : IDisposable
	{
		/// <summary>
		/// Picked once per test instance; the same port goes to Backend.Start and into the HostUrl
		/// written by Configure.
		/// </summary>
		readonly int port = FreePort();
		/// <summary>
		/// Saved before the test changes them so Dispose can put them back.
		/// </summary>
		readonly bool checkinsuccess;
		readonly string lastCheckinIP;

		public ServerTests()
		{
			App.Start();
			checkinsuccess = FSRemote.checkinsuccess;
			FSRemote.checkinInterval = 0;
			lastCheckinIP = FSRemote.lastCheckinIP;
			Backend.Start(port);
			// Taken under the same lock every reader uses; clearing it means Commands() counts
			// only this test's requests.
			lock (Backend.Received) Backend.Received.Clear();
			Configure();
		}

		public void Dispose()
		{
			File.Delete(FSUtil.files.FishRoot + "initContext.json");
			FSApplication.GetInstance().refresh();
			Thread.Sleep(200);
			// The Backend is stopped and the queue purged only after both sender flags clear; the
			// result is ignored, so after 20 s Dispose goes on anyway.
			AndroidHost.WaitFor(() => !FSRemote._processing && !FSRemote._processing2, 20000);
			Backend.Stop();
			FSRemote.sendingCheckins = FSRemote.useBatch = FSRemote.integrationSend = false;
			FSRemote.checkinsuccess = checkinsuccess;
			FSRemote.lastCheckinIP = lastCheckinIP;
			FSRemote.checkinInterval = 115;
			FSRemote.numCheckinFails = FSRemote.restartingNetwork = 0;
			FSRemote.purgeQueue();
			FSUtil.currentStatus.Set("Queue", "0");
			FSUtil.currentStatus.Set("Queue_Integration", "0");
			FSUtil.currentEvent.Remove("supports_visit_batch");
		}

		static int FreePort()
		{
			// Port 0 lets the system pick a free loopback port, which is read back and released
			// for the Backend to bind.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int p = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return p;
		}

		// Writes the configuration and has the page re-read it.
		void Configure(string path = "/module/client/rpc", string extra = "")
		{
			File.WriteAllText(FSUtil.files.FishRoot + "initContext.json", "{\"HostUrl\": \"http://127.0.0.1:" + port + path + "\"" + extra + "}");
			App.Run("js {\"func\":\"FSApplication.refresh\"}");
		}

		static void Page(string func, params string[] args)
		{
			// For example Page("FSRemote.useBatch", "true") runs js
			// {"func":"FSRemote.useBatch","args":["true"]}.
			App.Run("js " + JsonConvert.SerializeObject(new { func = func, args = args }));
		}

		static string[] Commands()
		{
			// Requests without a command fall back to their path, so integration requests are
			// counted too.
			lock (Backend.Received) return Backend.Received.Select(r => r.Command ?? r.Path).ToArray();
		}

		static string[] Queued(string pattern = "*")
		{
			// Tests pass *.col, *.tmp or *.int to tell the kinds of queued file apart.
			return Directory.GetFiles(FSUtil.files.TransDir, pattern);
		}

		// The next timer tick checks in; returns once it has finished.
		static void Checkin()
		{
			FSRemote.checkinInterval = 120;
			// A value below 120 is taken as proof that a tick ran; the test fails if none comes
			// within 5 s.
			Assert.True(AndroidHost.WaitFor(() => FSRemote.checkinInterval < 120, 5000));
			AndroidHost.WaitFor(() => !FSRemote._processing, 5000);
		}

		static void Wait(Func<bool> condition, int timeoutMs = 8000)
		{
			Assert.True(AndroidHost.WaitFor(condition, timeoutMs));
		}

		static bool LogHas(long from, string text)
		{
			// from is the log's byte length taken before the action, so only text written since
			// then can match.
			return Tests.Page.LogSince(from).Contains(text);
		}

		[Fact]
		public void CheckinReachesBackendAndPageReadsSuccessAndPublicIp()
		{
			// Starting from a failed state with three failures shows that a successful checkin
			// resets the count to 0.
			FSRemote.checkinsuccess = false;
			FSRemote.numCheckinFails = 3;
			Page("FSRemote.sendingCheckins", "true");
			Checkin();
			Assert.Equal("check_in", Commands().Single());
			Assert.Equal(0, FSRemote.numCheckinFails);
			Assert.NotNull(App.Run("page readFields", "returns: checkinSuccess();"));
			// The Backend runs on loopback, so the address handed to the ip callback must be
			// 127.0.0.1.
			Assert.EndsWith("127.0.0.1\");", App.Run("js {\"func\":\"FSRemote.getIPAddressEx\",\"callback\":\"ip\"}", "page: ip("));
		}

		// The fifth failure in a row resets the network, unless a reset's cooldown still runs.
		[Theory]
		[InlineData(0, 0, 30)]
		[InlineData(2, 5, 1)]
		public void FailedCheckinIsCountedAndTheFifthResetsTheNetwork(int cooldown, int failsAfter, int cooldownAfter)
		{
			// With the Backend down the checkin fails, and the four earlier failures make this the
			// fifth. Case (0,0,30): no cooldown, so the reset runs, the count goes to 0 and the
			// cooldown to 30. Case (2,5,1): the count reaches 5 and the cooldown drops from 2 to
			// 1.
			Backend.Stop();
			FSRemote.sendingCheckins = true;
			FSRemote.numCheckinFails = 4;
			FSRemote.restartingNetwork = cooldown;
			long log = new FileInfo(FSUtil.files.LogFile).Length;
			Checkin();
			Assert.Equal(failsAfter, FSRemote.numCheckinFails);
			Assert.Equal(cooldownAfter, FSRemote.restartingNetwork);
			Assert.Equal(cooldown == 0, LogHas(log, "resetNetwork = starting"));
			Assert.NotNull(App.Run("page readFields", "returns: checkinFail();"));
		}

		[Fact]
		public void ChangedClientZipHashNotifiesPageOnce()
		{
			string zip = Path.GetTempFileName();
			File.WriteAllText(zip, "client 1");
			Backend.ClientZip = zip;
			// The configured hash matches the first zip, so the first checkin sees no change and
			// only the second, after the rewrite, differs.
			Configure(extra: ", \"clientZip_hash\": \"" + Backend.ZipHash() + "\"");
			FSRemote.sendingCheckins = true;
			int from = AndroidHost.OutputCount;
			Checkin();
			File.WriteAllText(zip, "client 2");
			Checkin();
			Assert.NotNull(AndroidHost.WaitForOutput(from, "page: updateNotification();"));
			// Exactly one notification across two checkins; the two commands are the two check_in
			// requests.
			Assert.Single(AndroidHost.OutputSince(from), l => l == "page: updateNotification();");
			Assert.Equal(2, Commands().Length);
			File.Delete(zip);
		}

		// Past 250,000 bytes the log is uploaded (only with checkins on) and purged.
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void LargeLogIsUploadedWithCheckinsOnAndPurged(bool checkins)
		{
			// Appending 260,000 characters pushes the log past the 250,000-byte threshold.
			lock (FSFileManager.logLock)
				File.AppendAllText(FSUtil.files.LogFile, "big log line\n" + new string('x', 260000) + "\n");
			FSRemote.sendingCheckins = checkins;
			Checkin();
			Assert.True(new FileInfo(FSUtil.files.LogFile).Length < 250000);
			Backend.Request upload;
			lock (Backend.Received) upload = Backend.Received.FirstOrDefault(r => r.Command == "upload_log");
			Assert.Equal(checkins, upload != null);
			if (checkins)
				Assert.Contains("big log line", upload.Body);
		}

		[Fact]
		public void QueuedTransactionsAreSentInOrderAndCallbackGetsReply()
		{
			int from = AndroidHost.OutputCount;
			Page("FSRemote.queueTransaction", "{\"command\":\"record_visit\",\"arguments\":{\"tag\":\"A1\"}}");
			// The note holds a ';' and a non-ASCII letter, and the body must still arrive intact
			// once the callback prefix is stripped.
			Page("FSRemote.queueTransaction", "callback: gotVisit;{\"command\":\"get_visit\",\"arguments\":{\"note\":\"a;é\"}}");
			Assert.NotNull(AndroidHost.WaitForOutput(from, "page: gotVisit({\"result\":{\"success\":\"true\"}});"));
			Assert.Equal(new[] { "record_visit", "get_visit" }, Commands());
			lock (Backend.Received) Assert.Equal("{\"command\":\"get_visit\",\"arguments\":{\"note\":\"a;é\"}}", Backend.Received[1].Body);
			Wait(() => Queued().Length == 0);
		}

		// A server error marker deletes the file like a success; a 404 keeps it, and a callback
		// gets no call for either.
		[Theory]
		[InlineData("/module/client/rpc", "no json", false)]
		[InlineData("/module/other", "{\"command\":\"record_visit\"}", true)]
		public void ReplyDecidesWhetherTheFileIsKept(string path, string body, bool kept)
		{
			// The first case posts a body that is not JSON to the RPC path; the second posts valid
			// JSON to a path the Backend does not serve.
			Configure(path);
			long log = new FileInfo(FSUtil.files.LogFile).Length;
			int from = AndroidHost.OutputCount;
			Page("FSRemote.queueTransaction", "callback: gotReply;" + body);
			Wait(() => LogHas(log, "sendTransaction response") || LogHas(log, "sendTransaction exception"));
			// Gives the sender time to delete or keep the file after the logged response.
			Thread.Sleep(300);
			Assert.Equal(kept, Queued("*.col").Length == 1);
			Assert.DoesNotContain(AndroidHost.OutputSince(from), l => l.Contains("gotReply"));
		}

		[Fact]
		public void FileStaysWhileBackendIsDownAndQueueCountReachesPage()
		{
			Backend.Stop();
			int from = AndroidHost.OutputCount;
			Page("FSRemote.queueTransaction", "{\"command\":\"record_visit\"}");
			Assert.NotNull(AndroidHost.WaitForOutput(from, "page: refreshControl({\"Queue\":\"1\""));
			// More than two 1 s ticks pass with no backend, and the file must survive all of them.
			Thread.Sleep(2500);
			Assert.Single(Queued());
			// Restarting on the same port lets the pending file be retried without reconfiguring.
			Backend.Start(port);
			from = AndroidHost.OutputCount;
			Assert.NotNull(AndroidHost.WaitForOutput(from, "page: refreshControl({\"Queue\":\"0\""));
			Assert.Equal("record_visit", Commands().Single());
			Assert.Empty(Queued());
		}

		// After either purge what is left, and what is queued later, is still sent.
		[Theory]
		[InlineData("FSRemote.purgeQueue", 0)]
		[InlineData("FSRemote.purgeQueueTop", 1)]
		public void QueueMovesOnAfterAPurge(string purge, int left)
		{
			// Sending to the unserved path keeps both entries queued, so the purge has something
			// to act on.
			Configure("/module/other");
			int from = AndroidHost.OutputCount;
			Page("FSRemote.queueTransaction", "{\"command\":\"first\"}");
			Page("FSRemote.queueTransaction", "{\"command\":\"second\"}");
			Assert.NotNull(AndroidHost.WaitForOutput(from, "page: refreshControl({\"Queue\":\"2\""));
			from = AndroidHost.OutputCount;
			Page(purge);
			Assert.Equal(left, Queued().Length);
			// Back on the RPC path, left + 1 requests are expected: the survivor of purgeQueueTop
			// (none after purgeQueue), then "after".
			Configure();
			Page("FSRemote.queueTransaction", "{\"command\":\"after\"}");
			Wait(() => Commands().Length == left + 1 && Queued().Length == 0);
			Assert.Equal("after", Commands().Last());
			Assert.NotNull(AndroidHost.WaitForOutput(from, "page: refreshControl({\"Queue\":\"0\""));
		}

		[Fact]
		public void EmptyFileIsDroppedUnsent()
		{
			// An empty transaction must vanish without any request, so the later one is the only
			// command.
			Page("FSRemote.queueTransaction", "");
			Wait(() => Queued().Length == 0);
			Page("FSRemote.queueTransaction", "{\"command\":\"after\"}");
			Wait(() => Commands().Length == 1);
			Assert.Equal("after", Commands()[0]);
		}

		// Batch support is noted from the first record_visit_batch reply only.
		[Theory]
		[InlineData(null, "true")]
		[InlineData("false", "false")]
		public void VisitBatchSupportIsNotedOnce(string before, string after)
		{
			// In the null case nothing is preset and the reply sets "true"; a preset "false" must
			// stay.
			if (before != null)
				FSUtil.currentEvent["supports_visit_batch"] = before;
			Page("FSRemote.queueTransaction", "{\"command\":\"record_visit_batch\",\"arguments\":[]}");
			Wait(() => Commands().Length == 1 && Queued().Length == 0);
			Assert.Equal(after, (string)FSUtil.currentEvent["supports_visit_batch"]);
		}

		[Fact]
		public void ByteStreamIsSentWhenEnded()
		{
			byte[] a = Encoding.ASCII.GetBytes("{\"command\":"), b = Encoding.ASCII.GetBytes("\"photo\",\"arguments\":"), c = Encoding.ASCII.GetBytes("{\"n\":1}}");
			FileStream fs = FSRemote.queueTransactionBytesStart(ref a);
			FSRemote.queueTransactionBytesCont(ref b, fs);
			Thread.Sleep(2500);
			// An unfinished stream sits as a .tmp file and is not sent on any tick.
			Assert.Single(Queued("*.tmp"));
			Assert.Empty(Commands());
			FSRemote.queueTransactionBytesEnd(ref c, fs);
			Wait(() => Commands().Length == 1 && Queued().Length == 0);
			// The three chunks must arrive joined in the order they were written.
			lock (Backend.Received) Assert.Equal("{\"command\":\"photo\",\"arguments\":{\"n\":1}}", Backend.Received[0].Body);
		}

		// In batch mode 20 queued entries are bundled: a callback entry stays apart, the others
		// go as one bulk_transactions command, and later entries follow.
		[Fact]
		public void LargeQueueIsBundledInBatchMode()
		{
			// With no config nothing can be sent while 21 entries pile up; Configure later
			// releases them together.
			File.Delete(FSUtil.files.FishRoot + "initContext.json");
			App.Run("js {\"func\":\"FSApplication.refresh\"}");
			Page("FSRemote.useBatch", "true");
			Page("FSRemote.queueTransaction", "callback: gotBatch;{\"command\":\"get_visit\"}");
			for (int i = 1; i <= 20; i++)
				Page("FSRemote.queueTransaction", "{\"command\":\"record_visit\",\"arguments\":{\"n\":" + i + "}}");
			int from = AndroidHost.OutputCount;
			Configure();
			Wait(() => Commands().Length == 3, 15000);
			Assert.Equal(new[] { "get_visit", "bulk_transactions", "record_visit" }, Commands());
			Assert.NotNull(AndroidHost.WaitForOutput(from, "page: gotBatch("));
			string bulk;
			lock (Backend.Received) bulk = Backend.Received[1].Body;
			// Splitting on record_visit and subtracting one counts occurrences: 19 entries in the
			// bulk, the 20th sent on its own.
			Assert.Equal(19, bulk.Split(new[] { "record_visit" }, StringSplitOptions.None).Length - 1);
			Assert.Contains("\"n\":20}", Backend.Received[2].Body);
			Wait(() => Queued().Length == 0);
		}

		[Fact]
		public void IntegrationRequestsReachTheirUrlWithMethodAndHeaderInTurn()
		{
			// The first URL has no scheme and sets method, content type and a non-ASCII body. The
			// second has an empty type and header, which must become POST and application/json.
			Page("FSRemote.queueIntegrationTransaction", "{\"type\":\"PUT\",\"url\":\"127.0.0.1:" + port + "/integrate\",\"data\":\"name=fïsh\",\"header\":\"text/plain\",\"timeout\":\"5000\"}");
			Page("FSRemote.queueIntegrationTransaction", "{\"type\":\"\",\"url\":\"http://127.0.0.1:" + port + "/second\",\"data\":\"{}\",\"header\":\"\",\"timeout\":\"0\"}");
			Wait(() => Commands().Length == 2 && Queued().Length == 0);
			lock (Backend.Received) {
				Backend.Request first = Backend.Received[0], second = Backend.Received[1];
				Assert.Equal(new[] { "PUT", "/integrate", "text/plain", "name=fïsh" }, new[] { first.Method, first.Path, first.ContentType, first.Body });
				Assert.Equal(new[] { "POST", "/second", "application/json" }, new[] { second.Method, second.Path, second.ContentType });
			}
		}

		// No reply within the request's timeout, or an empty one: the file stays and the request
		// is sent again.
		[Theory]
		[InlineData(null)]
		[InlineData("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n")]
		public void IntegrationRequestIsKeptWithoutReply(string reply)
		{
			TcpListener server = new TcpListener(IPAddress.Loopback, 0);
			server.Start();
			int requests = 0;
			// Reads one request per connection and counts it, answering only when a reply is
			// given; the loop ends when server.Stop makes Accept throw.
			new Thread(() => {
				try {
					while (true) {
						TcpClient c = server.AcceptTcpClient();
						c.GetStream().Read(new byte[4096], 0, 4096);
						Interlocked.Increment(ref requests);
						if (reply != null)
							c.GetStream().Write(Encoding.ASCII.GetBytes(reply), 0, reply.Length);
					}
				} catch (Exception) { }
			}) { IsBackground = true }.Start();
			Page("FSRemote.queueIntegrationTransaction", "{\"type\":\"POST\",\"url\":\"127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/i\",\"data\":\"x\",\"header\":\"\",\"timeout\":\"1000\"}");
			// Two requests show the entry was sent again after the 1000 ms timeout or the empty
			// reply.
			Wait(() => requests >= 2, 7000);
			server.Stop();
			Assert.Single(Queued("*.int"));
		}
	}
}

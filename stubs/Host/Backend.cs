// Stands for the backend at HostUrl: the server FSRemote posts JSON commands to
// (/module/client/rpc: check_in, transactions, upload_log, bulk_transactions, ...) and the
// integration servers that .int requests are sent to. HTTP on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Host
{
	/// <summary>
	/// Runs a loopback HTTP server that answers with canned JSON. Start opens the listener and a
	/// background Serve loop, which hands each request to Handle on the thread pool. Handle gives
	/// GET, HEAD and any /module/ path other than a POST to RpcPath a 404, passes RpcPath posts to
	/// Rpc, and answers other paths with an ok result. Rpc replies to check_in with the caller's
	/// address and ZipHash, and success otherwise. Only 200 replies go into Received and, with
	/// StoreDir set, into numbered files such as 000003_check_in.txt.
	/// </summary>
	public static class Backend
	{
		public class Request
		{
			public string Method, Path, ContentType, Body, Command, Reply;
		}

		public const string RpcPath = "/module/client/rpc";
		/// <summary>Every request body received, oldest first (lock the list to read it).</summary>
		public static readonly List<Request> Received = new List<Request>();
		/// <summary>The client zip whose sha1 check_in reports; null or missing: an empty hash.</summary>
		public static string ClientZip;
		/// <summary>A folder each body is also written to, one file per request; null: memory only.</summary>
		public static string StoreDir;
		public static int Port;
		static HttpListener listener;

		/// <summary>backend [port] [--store DIR] [--zip FILE]; then reads typed commands.</summary>
		public static void Run(string[] args)
		{
			int port = 8089;
			string store = null, zip = null;
			int n;
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--store" && i + 1 < args.Length) store = args[++i];
				else if (args[i] == "--zip" && i + 1 < args.Length) zip = args[++i];
				else if (int.TryParse(args[i], out n)) port = n;
			}
			Start(port, store, zip);
			Console.WriteLine("backend: http://127.0.0.1:" + Port + RpcPath + "  (commands: zip PATH, zip, count, last, quit)");
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				line = line.Trim();
				if (line == "quit") break;
				else if (line == "zip") { ClientZip = null; Console.WriteLine("client zip cleared"); }
				else if (line.StartsWith("zip ")) { ClientZip = line.Substring(4).Trim(); Console.WriteLine("client zip " + ClientZip + " hash " + ZipHash()); }
				else if (line == "count") lock (Received) Console.WriteLine(Received.Count + " requests");
				else if (line == "last") lock (Received) Console.WriteLine(Received.Count > 0 ? Received[Received.Count - 1].Body : "none");
				else if (line != "") Console.WriteLine("unknown: " + line);
			}
			Stop();
		}

		public static void Start(int port = 8089, string storeDir = null, string clientZip = null)
		{
			Port = port;
			StoreDir = storeDir;
			ClientZip = clientZip;
			if (StoreDir != null) Directory.CreateDirectory(StoreDir);
			listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			HttpListener l = listener;
			Thread t = new Thread(() => Serve(l));
			t.IsBackground = true;
			t.Start();
		}

		public static void Stop()
		{
			if (listener == null) return;
			try { listener.Stop(); listener.Close(); } catch (Exception) { }
			listener = null;
		}

		/// <summary>The sha1 of ClientZip as lowercase hex, "" when there is none.</summary>
		public static string ZipHash()
		{
			if (string.IsNullOrEmpty(ClientZip) || !File.Exists(ClientZip)) return "";
			using (SHA1 sha = SHA1.Create())
				return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(ClientZip))).Replace("-", "").ToLowerInvariant();
		}

		static void Serve(HttpListener l)
		{
			while (l.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = l.GetContext(); } catch (Exception) { return; }
				ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
			}
		}

		static void Handle(HttpListenerContext ctx)
		{
			try
			{
				HttpListenerRequest req = ctx.Request;
				string path = req.Url.AbsolutePath;
				string body;
				using (StreamReader sr = new StreamReader(req.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
				Request r = new Request { Method = req.HttpMethod, Path = path, ContentType = req.ContentType, Body = body };
				int status = 200;
				if (req.HttpMethod == "GET" || req.HttpMethod == "HEAD" || (path.StartsWith("/module/") && (path != RpcPath || req.HttpMethod != "POST")))
				{
					status = 404;
					r.Reply = "Not Found";
				}
				else if (path == RpcPath)
					r.Reply = Rpc(r, req.RemoteEndPoint.Address.ToString());
				else
					r.Reply = "{\"result\": \"ok\"}";
				if (status == 200) Store(r);
				Console.WriteLine("backend: " + r.Method + " " + path + " " + (r.Command ?? "") + " -> " + status);
				byte[] reply = Encoding.UTF8.GetBytes(r.Reply);
				ctx.Response.StatusCode = status;
				ctx.Response.ContentType = status == 200 ? "application/json" : "text/plain";
				ctx.Response.ContentLength64 = reply.Length;
				ctx.Response.OutputStream.Write(reply, 0, reply.Length);
				ctx.Response.Close();
			}
			catch (Exception e)
			{
				Console.WriteLine("backend error: " + e.Message);
				try { ctx.Response.Abort(); } catch (Exception) { }
			}
		}

		// check_in reports the caller's address and the client zip hash; any other command succeeds.
		static string Rpc(Request r, string caller)
		{
			JToken json;
			try { json = JToken.Parse(r.Body); }
			catch (Exception e)
			{
				return "{\"error\": {\"type\": \"json_parse_error\", \"message\": " + new JValue(e.Message).ToString(Newtonsoft.Json.Formatting.None) + "}}";
			}
			JObject obj = json as JObject;
			r.Command = obj != null && obj["command"] != null ? obj["command"].ToString() : "";
			if (r.Command == "check_in")
				return "{\"result\": {\"success\": true, \"public_ip\": \"" + caller + "\", \"client_zip_hash\": \"" + ZipHash() + "\"}}";
			return "{\"result\": {\"success\":\"true\"}}";
		}

		static void Store(Request r)
		{
			int n;
			lock (Received)
			{
				Received.Add(r);
				n = Received.Count;
			}
			if (StoreDir == null) return;
			string kind = r.Path == RpcPath ? (r.Command != null && r.Command != "" ? r.Command : "rpc") : "integration";
			File.WriteAllText(Path.Combine(StoreDir, n.ToString("D6") + "_" + kind + ".txt"), r.Method + " " + r.Path + "\n" + r.Body);
		}
	}
}

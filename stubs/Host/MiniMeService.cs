// Stands for the MiniMe service app that MiniMeRemote talks to over UDP on 127.0.0.1: it takes
// requests "mode;blocks" on port 11000 ("tag;", "read;37,38", "write;37=7B227300,38=..."), and when
// a tag is on the reader it sends one datagram per line to port 11001: "tagID;<id>", then for a
// read "readStr;37=XXXXXXXX,38=XXXXXXXX" and for a write "writeResponse;success" or
// "writeResponse;failure". Tags keep 4-byte blocks (8 hex digits), numbered in decimal.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Host
{
	public static class MiniMeService
	{
		static readonly object sync = new object();
		static readonly Dictionary<string, Dictionary<int, string>> memory = new Dictionary<string, Dictionary<int, string>>();
		static string tag;
		static string mode = "", blocks = "";
		static UdpClient udp;
		static int replyPort;
		/// <summary>Every request received, oldest first (lock the list to read it).</summary>
		public static readonly List<string> Requests = new List<string>();
		/// <summary>Every line sent back, oldest first (lock the list to read it).</summary>
		public static readonly List<string> Sent = new List<string>();

		/// <summary>minime-service [port] [replyPort]; then reads typed commands.</summary>
		public static void Run(string[] args)
		{
			List<int> ports = new List<int>();
			int p;
			foreach (string a in args) if (int.TryParse(a, out p)) ports.Add(p);
			Start(ports.Count > 0 ? ports[0] : 11000, ports.Count > 1 ? ports[1] : 11001);
			Console.WriteLine("minime-service: udp 127.0.0.1:" + (ports.Count > 0 ? ports[0] : 11000) + " -> " + replyPort + "  (commands: tag ID, remove, tags, quit)");
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string[] w = line.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (w.Length == 0) continue;
				if (w[0] == "quit") break;
				else if (w[0] == "tag" && w.Length > 1) PutTag(w[1]);
				else if (w[0] == "remove") RemoveTag();
				else if (w[0] == "tags")
					lock (sync)
						foreach (var t in memory)
							Console.WriteLine((t.Key == tag ? "* " : "  ") + t.Key + ": " + string.Join(",", t.Value.OrderBy(b => b.Key).Select(b => b.Key + "=" + b.Value)));
				else Console.WriteLine("unknown: " + line);
			}
			Stop();
		}

		public static void Start(int port = 11000, int replyTo = 11001)
		{
			replyPort = replyTo;
			udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
			UdpClient u = udp;
			new Thread(() => Listen(u)) { IsBackground = true }.Start();
		}

		public static void Stop()
		{
			if (udp != null) udp.Close();
			udp = null;
		}

		/// <summary>Puts a tag on the reader (replacing any other) and answers the waiting request.</summary>
		public static void PutTag(string id)
		{
			lock (sync)
			{
				tag = id;
				if (!memory.ContainsKey(id)) memory[id] = new Dictionary<int, string>();
				Pass();
			}
		}

		public static void RemoveTag()
		{
			lock (sync) tag = null;
		}

		/// <summary>A block of a tag as 8 hex digits, as the reader holds it.</summary>
		public static string Block(string id, int block)
		{
			lock (sync)
			{
				string data;
				return memory.ContainsKey(id) && memory[id].TryGetValue(block, out data) ? data : "00000000";
			}
		}

		static void Listen(UdpClient u)
		{
			IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
			while (true)
			{
				string request;
				try { request = Encoding.ASCII.GetString(u.Receive(ref from)); }
				catch (ObjectDisposedException) { return; }
				catch (SocketException) { if (udp != u) return; continue; }
				Console.WriteLine("minime-service: < " + request);
				lock (Requests) Requests.Add(request);
				string[] parts = request.Split(new char[] { ';' }, 2);
				lock (sync)
				{
					mode = parts[0];
					blocks = parts.Length > 1 ? parts[1].Replace("\"", "").Replace(" ", "") : "";
					if (tag != null) Pass();
				}
			}
		}

		// One scan with the tag on the reader: its id, then the result of the waiting request.
		static void Pass()
		{
			Send("tagID;" + tag);
			if (mode == "read")
			{
				string result = Read(blocks);
				if (result == "") return;
				Send("readStr;" + result);
			}
			else if (mode == "write")
				Send("writeResponse;" + (Write(blocks) ? "success" : "failure"));
			mode = "";
			blocks = "";
		}

		// "37,38" -> "37=XXXXXXXX,38=XXXXXXXX"; "" when a block number is no number.
		static string Read(string list)
		{
			List<string> output = new List<string>();
			foreach (string b in list.Split(','))
			{
				int block;
				if (!int.TryParse(b, out block) || block < 0) return "";
				output.Add(b + "=" + Block(tag, block));
			}
			return string.Join(",", output);
		}

		// "37=hex,38=hex": each entry's data fills blocks from its number on (padded with 0 to
		// whole blocks), then is read back; success when every block reads back as written.
		static bool Write(string list)
		{
			Dictionary<int, string> written = new Dictionary<int, string>();
			foreach (string entry in list.Split(','))
			{
				string[] kv = entry.Split('=');
				int block;
				if (kv.Length != 2 || !int.TryParse(kv[0], out block) || block < 0 || kv[1] == "" || !kv[1].All(Uri.IsHexDigit))
					return false;
				string hex = kv[1].ToUpperInvariant();
				hex = hex.PadRight((hex.Length + 7) / 8 * 8, '0');
				for (int i = 0; i < hex.Length / 8; i++)
					written[block + i] = hex.Substring(i * 8, 8);
			}
			foreach (var w in written) memory[tag][w.Key] = w.Value;
			return written.All(w => Block(tag, w.Key) == w.Value);
		}

		static void Send(string line)
		{
			lock (Sent) Sent.Add(line);
			Console.WriteLine("minime-service: > " + line);
			byte[] data = Encoding.ASCII.GetBytes(line);
			using (UdpClient s = new UdpClient())
				s.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, replyPort));
		}
	}
}

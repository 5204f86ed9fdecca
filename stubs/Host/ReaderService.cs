// Stands for the tap-tower reader service on TCP 127.0.0.1:2020 that KioskReader talks to: a line
// protocol where each command gets a reply line ("SET ...;ACK", "HF READ;ACK", "HF RB 04 1,DATA",
// "HF WB 04 1 DATA;ACK"), heartbeats ("HEARTBEAT") and tag reports "[time]@id,A1,1,255" (HF, on
// HF READ) and "[time]@id,A2,1,96" (UHF, every second while RFID AUTO). Tags keep 4-byte blocks.
// It also stands for the restart handler: a restart.rfid marker drops the connections and is deleted.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Host
{
	public static class ReaderService
	{
		class Client
		{
			public Socket Sock;
			public bool Heartbeat, Auto;
			public int HeartbeatSeconds = 1;
			public DateTime NextBeat, NextAuto;
		}

		static readonly object sync = new object();
		static readonly Dictionary<string, Dictionary<int, string>> memory = new Dictionary<string, Dictionary<int, string>>();
		static readonly List<string> hfTags = new List<string>(), uhfTags = new List<string>();
		static readonly List<Client> clients = new List<Client>();
		/// <summary>Every command line received, oldest first (lock the list to read it).</summary>
		public static readonly List<string> Commands = new List<string>();
		/// <summary>false: no heartbeats are sent (a lost reader).</summary>
		public static bool Heartbeats = true;
		/// <summary>true: HF RB / HF WB get no reply (a stuck reader).</summary>
		public static bool Stall = false;
		/// <summary>The restart marker KioskReader.restartService writes; null: not watched.</summary>
		public static string RestartFile;
		static TcpListener listener;
		static bool running;

		/// <summary>reader [port] [--restart-file PATH]; then reads typed commands.</summary>
		public static void Run(string[] args)
		{
			int port = 2020;
			// The app keeps the marker in its Fish folder under the home folder.
			string restart = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "/Fish/restart.rfid";
			int n;
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--restart-file" && i + 1 < args.Length) restart = args[++i];
				else if (int.TryParse(args[i], out n)) port = n;
			}
			Start(port, restart);
			Console.WriteLine("reader: 127.0.0.1:" + port + "  (commands: hf ID, uhf ID, remove [ID], heartbeat on|off, stall on|off, drop, tags, quit)");
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string[] w = line.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (w.Length == 0) continue;
				if (w[0] == "quit") break;
				else if ((w[0] == "hf" || w[0] == "uhf") && w.Length > 1) PutTag(w[1], w[0] == "uhf");
				else if (w[0] == "remove") RemoveTag(w.Length > 1 ? w[1] : null);
				else if (w[0] == "heartbeat" && w.Length > 1) Heartbeats = w[1] == "on";
				else if (w[0] == "stall" && w.Length > 1) Stall = w[1] == "on";
				else if (w[0] == "drop") Drop();
				else if (w[0] == "tags")
					lock (sync)
					{
						Console.WriteLine("HF: " + string.Join(" ", hfTags) + "  UHF: " + string.Join(" ", uhfTags));
						foreach (var t in memory)
							Console.WriteLine(t.Key + ": " + string.Join(",", t.Value.OrderBy(b => b.Key).Select(b => b.Key.ToString("X2") + "=" + b.Value)));
					}
				else Console.WriteLine("unknown: " + line);
			}
			Stop();
		}

		public static void Start(int port = 2020, string restartFile = null)
		{
			RestartFile = restartFile;
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			running = true;
			TcpListener l = listener;
			new Thread(() => Accept(l)) { IsBackground = true }.Start();
			new Thread(() => Tick(l)) { IsBackground = true }.Start();
		}

		public static void Stop()
		{
			running = false;
			if (listener != null) listener.Stop();
			listener = null;
			Drop();
		}

		/// <summary>Puts a tag on the reader. An HF tag takes the place of the HF tag already there.</summary>
		public static void PutTag(string id, bool uhf)
		{
			lock (sync)
			{
				if (!memory.ContainsKey(id)) memory[id] = new Dictionary<int, string>();
				List<string> tags = uhf ? uhfTags : hfTags;
				if (!uhf) hfTags.Clear();
				if (!tags.Contains(id)) tags.Add(id);
			}
		}

		/// <summary>Takes a tag off the reader (null: all tags); its memory stays.</summary>
		public static void RemoveTag(string id)
		{
			lock (sync)
			{
				if (id == null) { hfTags.Clear(); uhfTags.Clear(); }
				else { hfTags.Remove(id); uhfTags.Remove(id); }
			}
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

		/// <summary>Closes every connection, as a reader restart does.</summary>
		public static void Drop()
		{
			lock (clients)
			{
				foreach (Client c in clients) try { c.Sock.Close(); } catch (Exception) { }
				clients.Clear();
			}
		}

		static void Accept(TcpListener l)
		{
			while (running)
			{
				Socket s;
				try { s = l.AcceptSocket(); } catch (Exception) { return; }
				Client c = new Client { Sock = s };
				lock (clients) clients.Add(c);
				Console.WriteLine("reader: connected");
				new Thread(() => Serve(c)) { IsBackground = true }.Start();
			}
		}

		static void Serve(Client c)
		{
			byte[] buf = new byte[2048];
			string pending = "";
			try
			{
				int n;
				while ((n = c.Sock.Receive(buf)) > 0)
				{
					pending += Encoding.UTF8.GetString(buf, 0, n);
					int nl;
					while ((nl = pending.IndexOf('\n')) >= 0)
					{
						string line = pending.Substring(0, nl).Trim('\r', ' ');
						pending = pending.Substring(nl + 1);
						if (line == "") continue;
						lock (Commands) Commands.Add(line);
						if (line != "HF READ") Console.WriteLine("reader: < " + line);
						string reply = Answer(c, line);
						if (reply != null) Send(c, reply);
					}
				}
			}
			catch (Exception) { }
			lock (clients) clients.Remove(c);
			try { c.Sock.Close(); } catch (Exception) { }
		}

		static string Report(string id, string fields)
		{
			return "[" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "]@" + id + fields;
		}

		static string Answer(Client c, string line)
		{
			string[] w = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			string cmd = w.Length > 1 ? w[0] + " " + w[1] : line;
			lock (sync)
			{
				if (cmd == "SET HEARTBEATTIMER" && w.Length > 2) int.TryParse(w[2], out c.HeartbeatSeconds);
				else if (cmd == "SET HEARTBEAT" && w.Length > 2) c.Heartbeat = w[2] == "ENABLED";
				else if (cmd == "RFID AUTO") { c.Auto = true; c.NextAuto = DateTime.Now; }
				else if (cmd == "RFID STOP") c.Auto = false;
				else if (cmd == "HF READ")
					return string.Concat(hfTags.Select(id => Report(id, ",A1,1,255") + "\n")) + "HF READ;ACK";
				else if (cmd == "HF RB" || cmd == "HF WB")
				{
					if (Stall) return null;
					int block, count;
					if (w.Length < 4 || !int.TryParse(w[2], NumberStyles.HexNumber, null, out block) || !int.TryParse(w[3], out count) || count < 1 || block + count > 256)
						return line + ";NACK";
					string tag = hfTags.FirstOrDefault();
					// An HF tag holds 64 blocks; a block past them fails on the tag.
					if (tag != null && block + count > 64) return line + (cmd == "HF RB" ? ";Failed Block Read" : ";Failed Block Write");
					if (cmd == "HF RB")
					{
						if (tag == null) return line + ";No Tags";
						string data = "";
						for (int i = 0; i < count; i++) data += Block(tag, block + i);
						return line + "," + data;
					}
					if (tag == null) return line + ";Failed Block Write";
					string hex = w.Length > 4 ? w[4].ToUpperInvariant() : "";
					if (hex.Length != count * 8 || !hex.All(Uri.IsHexDigit)) return line + ";NACK";
					for (int i = 0; i < count; i++) memory[tag][block + i] = hex.Substring(i * 8, 8);
				}
				return line + ";ACK";
			}
		}

		static void Send(Client c, string text, string end = "\n")
		{
			byte[] data = Encoding.UTF8.GetBytes(text + end);
			try { lock (c) c.Sock.Send(data); } catch (Exception) { }
		}

		/// <summary>Sends text to the app as it is, with no line end added (a line cut short).</summary>
		public static void SendRaw(string text)
		{
			List<Client> all;
			lock (clients) all = new List<Client>(clients);
			foreach (Client c in all) Send(c, text, "");
		}

		// Heartbeats, UHF reports while in RFID AUTO, and the restart marker.
		static void Tick(TcpListener l)
		{
			while (running && listener == l)
			{
				Thread.Sleep(100);
				DateTime now = DateTime.Now;
				List<Client> all;
				lock (clients) all = new List<Client>(clients);
				foreach (Client c in all)
				{
					if (c.Heartbeat && Heartbeats && now >= c.NextBeat)
					{
						c.NextBeat = now.AddSeconds(Math.Max(1, c.HeartbeatSeconds));
						Send(c, "HEARTBEAT");
					}
					string reports = null;
					lock (sync)
						if (c.Auto && uhfTags.Count > 0 && now >= c.NextAuto)
						{
							c.NextAuto = now.AddSeconds(1);
							reports = string.Join("\n", uhfTags.Select(id => Report(id, ",A2,1,96")));
						}
					if (reports != null) Send(c, reports);
				}
				try
				{
					if (RestartFile != null && File.Exists(RestartFile))
					{
						Console.WriteLine("reader: restart");
						Drop();
						File.Delete(RestartFile);
						File.WriteAllText(Path.Combine(Path.GetDirectoryName(RestartFile), "restarted.rfid"), "valid");
					}
				}
				catch (Exception) { }
			}
		}
	}
}

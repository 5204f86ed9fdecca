/*
 * Exchanges short ASCII text datagrams with a process on the same device over UDP loopback.
 * Commands go out to port 11000, each on a socket of its own. A background thread started by init
 * listens on port 11001 and passes every datagram to FSUtil.processGetRfid on the UI thread. A
 * single shared instance comes from GetInstance, and the connection flag and counters are static.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Text;
using System.Linq;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Media;
using Android.Hardware;
using Android.Locations;
using ZXing.Mobile;
using ZXing;
using ZXing.QrCode;

using Newtonsoft.Json;

using System.Data;
using Mono.Data.Sqlite;



namespace Fish
{
	public class MiniMeRemote
	{
		public static MiniMeRemote instance = null;
		
		public static int timerFreq = 200;
		public static string tmpTagID = "";
		public static bool rfidConnected = false;
		public static string xcodeOutput = "";

		public bool useMainThread = false;
		
		public static bool stillRunning = false;
		public static bool connected = false;
		Thread input = null;
		
		public static long counts = 0;
		MiniMeRemote()
		{
		}
		
		/// <summary>
		/// The first call also starts the listening thread; a second init would try to bind port
		/// 11001 again.
		/// </summary>
		public static MiniMeRemote GetInstance()
		{
			if(instance == null)
			{
				FSUtil.FSLog("RemoteMiniMe","creating instance");
				instance = new MiniMeRemote();
				instance.init();
			}
			return instance;
		}
		public void init()
		{
			input = new Thread(new ThreadStart(getRfid));
			input.Start();
			
		}
		/// <summary>
		/// Characters outside ASCII are sent as '?'. Failures are logged and not rethrown, so a
		/// send that went wrong gives the caller no sign of it.
		/// </summary>
		public void sendDataPacket(string sendStr)
		{
			try{
				// A new socket is created for every packet and closed once it is sent.
				Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				IPEndPoint ep = new IPEndPoint(IPAddress.Loopback, 11000);
				byte[] sendBytes = Encoding.ASCII.GetBytes(sendStr);
				socket.SendTo(sendBytes,ep);
				socket.Close();
				FSUtil.FSLog("sendDataPacket",sendStr);
			}catch(Exception e)
			{
				FSUtil.FSLog("sendDataPacket error",e.ToString());
			}
		}
		public void startRfid(string blocksStr)
		{
			FSUtil.FSLog("MiniMe","startRfid: "+FSUtil.rfidMode+";"+blocksStr);

			// The datagram is the current mode and the blocks text joined by a semicolon.
			sendDataPacket(FSUtil.rfidMode+";"+blocksStr);
		}
		public void setDisconnected()
		{
			connected = false;
		}
		public void setConnected()
		{
			connected = true;
		}
		public bool getConnected()
		{
			return connected;
		}
		/// <summary>
		/// Runs for the life of the process on its own thread; Receive blocks until a datagram
		/// arrives. An exception inside the loop is logged and listening goes on, but a failure to
		/// bind the port ends the thread.
		/// </summary>
		public void getRfid()
		{
			FSUtil.FSLog("getRfid","start listening");
			UdpClient listener = new UdpClient(11001);
			// Port 0 and any address accept datagrams from every sender; Receive overwrites this
			// endpoint with the sender's address.
			IPEndPoint groupEP = new IPEndPoint(IPAddress.Any,0);


			while (true)
			{
				
				try{
					string returnData;

					
					byte[] bytes = listener.Receive(ref groupEP);
					
					returnData = Encoding.ASCII.GetString(bytes);
					counts++;
					// returnData is a fresh local on every pass, so each queued call handles its
					// own message even if several arrive before the UI thread runs them.
					MainClass.Instance.RunOnUiThread(() => FSUtil.processGetRfid(returnData));
						
				}catch(Exception e)
				{
					FSUtil.FSLog("getRfid",e.ToString());
				}
			}
		}


	}
}

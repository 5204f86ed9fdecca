// Stand-in for Android.Hardware.Camera (two cameras with sizes and parameters; TakePicture gives a
// real JPEG of the picture size) and Android.Hardware.Usb (the USB manager with the devices the host
// attaches: the MiniMe RFID reader and the MTP camera; permission broadcasts; control transfers
// and IN requests carrying the reader's command frames and replies).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Views;

namespace Android.Hardware
{
	public class Camera : Java.Lang.Object
	{
		static readonly bool[] inUse = new bool[2];
		readonly int id;
		Parameters current;
		bool released, previewing;
		internal bool unlocked;

		Camera(int id)
		{
			this.id = id;
			current = new Parameters(id);
		}

		public static int NumberOfCameras { get { return inUse.Length; } }

		public static Camera Open() { return Open(0); }

		public static Camera Open(int cameraId)
		{
			if (cameraId < 0 || cameraId >= NumberOfCameras)
				throw new Java.Lang.Exception("Unknown camera ID");
			lock (inUse) {
				if (inUse[cameraId])
					throw new Java.Lang.Exception("Fail to connect to camera service");
				inUse[cameraId] = true;
			}
			return new Camera(cameraId);
		}

		void Check()
		{
			if (released)
				throw new Java.Lang.Exception("Camera is being used after Camera.release() was called");
		}

		public Parameters GetParameters()
		{
			Check();
			return current.Copy();
		}

		public void SetParameters(Parameters p)
		{
			Check();
			if (!p.SupportedPictureSizes.Contains(p.PictureSize) || !p.SupportedPreviewSizes.Contains(p.PreviewSize)
				|| p.JpegQuality < 1 || p.JpegQuality > 100
				|| (p.FocusMode != null && !p.SupportedFocusModes.Contains(p.FocusMode))
				|| (p.FlashMode != null && (p.SupportedFlashModes == null || !p.SupportedFlashModes.Contains(p.FlashMode)))
				|| (previewing && !p.PreviewSize.Equals(current.PreviewSize)))
				throw new Java.Lang.Exception("setParameters failed");
			current = p.Copy();
		}

		/// <summary>
		/// The holder is ignored and no preview is drawn anywhere.
		/// </summary>
		public void SetPreviewDisplay(ISurfaceHolder holder) { Check(); }
		public void StartPreview() { Check(); previewing = true; }
		public void StopPreview() { Check(); previewing = false; }
		public void Unlock() { Check(); unlocked = true; }
		public void Lock() { Check(); unlocked = false; }

		public void Release()
		{
			if (released)
				return;
			released = true;
			lock (inUse)
				inUse[id] = false;
		}

		// The callbacks run on the UI thread; preview stops, as on Android.
		public void TakePicture(IShutterCallback shutter, IPictureCallback raw, IPictureCallback jpeg)
		{
			Check();
			if (!previewing)
				throw new Java.Lang.Exception("takePicture failed");
			previewing = false;
			byte[] data = MakeJpeg(current);
			AndroidHost.Post(() => {
				if (shutter != null)
					shutter.OnShutter();
				if (raw != null)
					raw.OnPictureTaken(null, this);
				if (jpeg != null)
					jpeg.OnPictureTaken(data, this);
			});
		}

		// A scene of the picture size: a green screen, a person-coloured ellipse and a blue mark at the
		// top left; turned by the rotation that was set.
		static byte[] MakeJpeg(Parameters p)
		{
			using (System.Drawing.Bitmap img = new System.Drawing.Bitmap(p.PictureSize.Width, p.PictureSize.Height)) {
				using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(img)) {
					int w = img.Width, h = img.Height;
					g.Clear(System.Drawing.Color.FromArgb(0, 177, 64));
					g.FillEllipse(new SolidBrush(System.Drawing.Color.FromArgb(205, 140, 110)), w / 3, h / 4, w / 3, h / 2);
					g.FillRectangle(Brushes.Blue, 0, 0, Math.Max(1, w / 10), Math.Max(1, h / 10));
				}
				if (p.rotation != 0)
					img.RotateFlip(p.rotation == 90 ? RotateFlipType.Rotate90FlipNone : p.rotation == 180 ? RotateFlipType.Rotate180FlipNone : RotateFlipType.Rotate270FlipNone);
				MemoryStream ms = new MemoryStream();
				new Android.Graphics.Bitmap(img, false).Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, p.JpegQuality, ms);
				return ms.ToArray();
			}
		}

		public interface IShutterCallback
		{
			void OnShutter();
		}

		public interface IPictureCallback
		{
			void OnPictureTaken(byte[] data, Camera camera);
		}

		public class Size : Java.Lang.Object
		{
			public Size(int width, int height) { Width = width; Height = height; }
			public int Width { get; private set; }
			public int Height { get; private set; }
			public override bool Equals(object o) { Size s = o as Size; return s != null && s.Width == Width && s.Height == Height; }
			public override int GetHashCode() { return Width * 10007 + Height; }
			public override string ToString() { return Width + "x" + Height; }
		}

		public class Parameters : Java.Lang.Object
		{
			static Size[] Sizes(params int[] wh)
			{
				return Enumerable.Range(0, wh.Length / 2).Select(i => new Size(wh[2 * i], wh[2 * i + 1])).ToArray();
			}

			internal int rotation;

			internal Parameters(int cameraId)
			{
				SupportedPictureSizes = cameraId == 0
					? Sizes(2592, 1944, 2048, 1536, 1920, 1080, 1600, 1200, 1280, 960, 1280, 720, 1024, 768, 800, 600, 640, 480)
					: Sizes(1280, 960, 1280, 720, 640, 480);
				SupportedPreviewSizes = Sizes(1920, 1080, 1280, 720, 960, 720, 800, 480, 640, 480, 352, 288, 320, 240);
				SupportedFocusModes = cameraId == 0 ? new List<string> { "auto", "continuous-picture", "continuous-video", "infinity" } : new List<string> { "fixed", "auto" };
				SupportedFlashModes = cameraId == 0 ? new List<string> { "off", "auto", "on" } : null;
				PictureSize = SupportedPictureSizes[0];
				PreviewSize = new Size(640, 480);
				FocusMode = SupportedFocusModes[0];
				FlashMode = SupportedFlashModes == null ? null : "off";
				JpegQuality = 90;
				PreviewFrameRate = 30;
			}

			internal Parameters Copy() { return (Parameters)MemberwiseClone(); }

			public IList<Size> SupportedPictureSizes { get; private set; }
			public IList<Size> SupportedPreviewSizes { get; private set; }
			public IList<string> SupportedFocusModes { get; private set; }
			public IList<string> SupportedFlashModes { get; private set; }
			public Size PictureSize { get; private set; }
			public Size PreviewSize { get; private set; }
			public string FocusMode { get; set; }
			public string FlashMode { get; set; }
			public int JpegQuality { get; set; }
			public int PreviewFrameRate { get; set; }
			public int PreviewFpsMin { get; private set; }
			public int PreviewFpsMax { get; private set; }

			public void SetPictureSize(int width, int height) { PictureSize = new Size(width, height); }
			public void SetPreviewSize(int width, int height) { PreviewSize = new Size(width, height); }
			public void SetPreviewFpsRange(int min, int max) { PreviewFpsMin = min; PreviewFpsMax = max; }

			public void SetRotation(int rotation)
			{
				if (rotation != 0 && rotation != 90 && rotation != 180 && rotation != 270)
					throw new ArgumentException("Invalid rotation=" + rotation);
				this.rotation = rotation;
			}
		}
	}
}

namespace Android.Hardware.Usb
{
	public enum UsbAddressing { Out = 0, XferControl = 0, XferIsochronous = 1, XferBulk = 2, XferInterrupt = 3, In = 128 }

	public class UsbManager : Java.Lang.Object
	{
		public static readonly UsbManager Default = new UsbManager();
		public const string ActionUsbDeviceAttached = "android.hardware.usb.action.USB_DEVICE_ATTACHED";
		public const string ActionUsbDeviceDetached = "android.hardware.usb.action.USB_DEVICE_DETACHED";
		public const string ExtraDevice = "device";
		public const string ExtraPermissionGranted = "permission";

		readonly Dictionary<string, UsbDevice> devices = new Dictionary<string, UsbDevice>();
		readonly HashSet<UsbDevice> permitted = new HashSet<UsbDevice>();
		int nextAddress = 1;

		public IDictionary<string, UsbDevice> DeviceList {
			get { lock (devices) return new Dictionary<string, UsbDevice>(devices); }
		}

		public bool HasPermission(UsbDevice device)
		{
			lock (devices) return permitted.Contains(device);
		}

		// The person at the kiosk allows the app; the answer comes back through the pending intent.
		public void RequestPermission(UsbDevice device, PendingIntent pi)
		{
			// Permission is granted at once without asking anyone, unlike Android, which shows the
			// user a dialog.
			lock (devices) {
				if (!devices.ContainsValue(device))
					return;
				permitted.Add(device);
			}
			AndroidHost.Print("usb: permission granted for " + device.DeviceName);
			pi.SendWithExtras(i => {
				i.PutExtra(ExtraDevice, device);
				i.PutExtra(ExtraPermissionGranted, true);
			});
		}

		public UsbDeviceConnection OpenDevice(UsbDevice device)
		{
			lock (devices) {
				if (!devices.ContainsValue(device))
					return null;
				// Android throws SecurityException here, but this stub throws a plain exception
				// that carries that name in its message.
				if (!permitted.Contains(device))
					throw new Java.Lang.Exception("SecurityException: User has not given permission to device " + device.DeviceName);
			}
			return new UsbDeviceConnection(device);
		}

		// Host side: plugs a device in or pulls it out, with the broadcasts Android sends.
		public void Attach(UsbDevice device)
		{
			lock (devices) {
				device.DeviceName = "/dev/bus/usb/001/" + (nextAddress++).ToString("000");
				devices[device.DeviceName] = device;
				device.Attached = true;
			}
			AndroidHost.Print("usb: attached " + device);
			AndroidHost.Broadcast(new Android.Content.Intent(ActionUsbDeviceAttached).PutExtra(ExtraDevice, device));
		}

		public void Detach(UsbDevice device)
		{
			lock (devices) {
				if (!devices.Remove(device.DeviceName))
					return;
				permitted.Remove(device);
				device.Attached = false;
			}
			AndroidHost.Print("usb: detached " + device);
			AndroidHost.Broadcast(new Android.Content.Intent(ActionUsbDeviceDetached).PutExtra(ExtraDevice, device));
		}
	}

	public class UsbDevice : Java.Lang.Object, Android.OS.IParcelable
	{
		readonly UsbInterface[] interfaces;
		internal bool Attached;

		protected UsbDevice(int vendorId, int productId, params UsbInterface[] interfaces)
		{
			VendorId = vendorId;
			ProductId = productId;
			this.interfaces = interfaces;
		}

		public static MiniMeDevice CreateMiniMe() { return new MiniMeDevice(); }
		public static MtpCameraDevice CreateMtpCamera(string folderOfJpegs) { return new MtpCameraDevice(folderOfJpegs); }

		public int VendorId { get; private set; }
		public int ProductId { get; private set; }
		public string DeviceName { get; internal set; }
		public int InterfaceCount { get { return interfaces.Length; } }
		public UsbInterface GetInterface(int index) { return interfaces[index]; }

		// The reply the device gives to a command frame sent by control transfer, or null.
		internal virtual byte[] Answer(byte[] frame) { return null; }

		public override string ToString()
		{
			return "UsbDevice[mName=" + DeviceName + ",mVendorId=" + VendorId + ",mProductId=" + ProductId + "]";
		}
	}

	public class UsbInterface : Java.Lang.Object
	{
		readonly UsbEndpoint[] endpoints;

		internal UsbInterface(int interfaceClass, params UsbEndpoint[] endpoints)
		{
			InterfaceClass = interfaceClass;
			this.endpoints = endpoints;
		}

		public int Id { get { return 0; } }
		public int InterfaceClass { get; private set; }
		public int EndpointCount { get { return endpoints.Length; } }
		public UsbEndpoint GetEndpoint(int index) { return endpoints[index]; }
	}

	public class UsbEndpoint : Java.Lang.Object
	{
		internal UsbEndpoint(int address, UsbAddressing type)
		{
			Address = address;
			Type = type;
		}

		public int Address { get; private set; }
		public UsbAddressing Type { get; private set; }
		public UsbAddressing Direction { get { return (UsbAddressing)(Address & 0x80); } }
		public int EndpointNumber { get { return Address & 0x0F; } }
		/// <summary>
		/// This is fixed at 64 for every endpoint, unlike Android, which reports the maximum packet
		/// size from the endpoint's descriptor.
		/// </summary>
		public int MaxPacketSize { get { return 64; } }
	}

	public class UsbDeviceConnection : Java.Lang.Object
	{
		readonly UsbDevice device;
		readonly Queue<UsbRequest> completed = new Queue<UsbRequest>();
		byte[] reply;
		bool closed;

		internal UsbDeviceConnection(UsbDevice device) { this.device = device; }

		internal UsbDevice Device { get { return device; } }
		internal bool Usable { get { return !closed && device.Attached; } }

		public bool ClaimInterface(UsbInterface intf, bool force)
		{
			// force is ignored. Claiming only checks that the interface belongs to this device and
			// that the connection is usable.
			return Usable && Enumerable.Range(0, device.InterfaceCount).Any(i => device.GetInterface(i) == intf);
		}

		public bool ReleaseInterface(UsbInterface intf) { return Usable; }

		// A class request (SET_REPORT) carries a command frame of length bytes to the device.
		public int ControlTransfer(UsbAddressing requestType, int request, int value, int index, byte[] buffer, int length, int timeout)
		{
			if (!Usable)
				return -1;
			// request, value, index and timeout are ignored. Any host-to-device transfer with a
			// buffer goes to the device as a command frame, and the device's answer is kept as the
			// one pending reply, replacing any reply not yet read.
			if (((int)requestType & 0x80) == 0 && buffer != null) {
				byte[] frame = new byte[length];
				Array.Copy(buffer, frame, length);
				byte[] answer = device.Answer(frame);
				lock (completed)
					reply = answer;
			}
			// Device-to-host transfers put nothing in the buffer yet still report length bytes,
			// unlike Android, which returns the number of bytes actually read.
			return length;
		}

		internal byte[] TakeReply()
		{
			lock (completed) {
				byte[] r = reply;
				reply = null;
				return r;
			}
		}

		internal void Complete(UsbRequest request)
		{
			lock (completed) {
				completed.Enqueue(request);
				Monitor.PulseAll(completed);
			}
		}

		// Waits for a queued request to complete; null once the connection is closed or the device gone.
		public UsbRequest RequestWait()
		{
			lock (completed) {
				while (completed.Count == 0) {
					if (!Usable)
						return null;
					Monitor.Wait(completed, 100);
				}
				UsbRequest done = completed.Dequeue();
				done.Reap();
				return done;
			}
		}

		public void Close()
		{
			lock (completed) {
				closed = true;
				Monitor.PulseAll(completed);
			}
		}
	}

	public class UsbRequest : Java.Lang.Object
	{
		UsbDeviceConnection connection;

		public UsbEndpoint Endpoint { get; private set; }
		public Java.Lang.Object ClientData { get; set; }

		public bool Initialize(UsbDeviceConnection connection, UsbEndpoint endpoint)
		{
			this.connection = connection;
			Endpoint = endpoint;
			return connection.Usable;
		}

		Java.Nio.ByteBuffer buffer;
		byte[] reply;
		int length;

		// An IN request completes when the device has a reply. As on Android for a buffer that is
		// not direct, the buffer receives it (padded to length with zeros) only when RequestWait
		// returns the request.
		public bool Queue(Java.Nio.ByteBuffer buffer, int length)
		{
			if (connection == null || !connection.Usable)
				return false;
			if (Endpoint.Direction == UsbAddressing.In) {
				reply = connection.TakeReply();
				// With no reply waiting, the request is accepted but never completes, even if a
				// later control transfer yields a reply. On Android a queued IN request completes
				// when the device sends data.
				if (reply == null)
					return true;
				this.buffer = buffer;
				this.length = length;
			}
			// OUT requests complete at once and their data reaches no device. Commands reach the
			// reader only through ControlTransfer.
			connection.Complete(this);
			return true;
		}

		internal void Reap()
		{
			if (reply == null)
				return;
			byte[] data = buffer.Array();
			int n = Math.Min(length, data.Length);
			Array.Clear(data, 0, n);
			Array.Copy(reply, data, Math.Min(n, reply.Length));
			reply = null;
		}

		public void Close() { connection = null; }
	}

	// The MiniMe UHF RFID reader (HID: interrupt endpoints IN 0x81, OUT 0x01). Frames are
	// opcode, length (params + 2), params; replies are opcode + 1, length, status, data.
	// Tags keep their user memory (UserWords words) while the host runs, in the field or not.
	public class MiniMeDevice : UsbDevice
	{
		public const int UserWords = 256;
		static readonly Dictionary<string, ushort[]> memory = new Dictionary<string, ushort[]>();
		readonly List<string> inField = new List<string>();

		internal MiniMeDevice()
			: base(4901, 49193, new UsbInterface(3, new UsbEndpoint(0x81, UsbAddressing.XferInterrupt), new UsbEndpoint(0x01, UsbAddressing.XferInterrupt)))
		{
		}

		public int PowerLevel { get; private set; }
		public int PowerState { get; private set; }

		// Host side: a tag (EPC in hex, a whole number of words) comes into or leaves the field.
		public void PutTag(string epcHex)
		{
			string epc = Norm(epcHex);
			if (epc.Length == 0 || epc.Length % 4 != 0 || epc.Length > 48)
				throw new ArgumentException("EPC must be 1 to 12 words of hex: " + epcHex);
			lock (memory) {
				User(epc);
				if (!inField.Contains(epc))
					inField.Add(epc);
			}
		}

		public void RemoveTag(string epcHex)
		{
			lock (memory)
				inField.Remove(Norm(epcHex));
		}

		public IList<string> Tags { get { lock (memory) return inField.ToList(); } }

		// The tag's user memory (live), for the host to preset or look at.
		public ushort[] User(string epcHex)
		{
			string epc = Norm(epcHex);
			lock (memory) {
				if (!memory.ContainsKey(epc))
					memory[epc] = new ushort[UserWords];
				return memory[epc];
			}
		}

		static string Norm(string hex) { return hex.Replace(" ", "").ToUpperInvariant(); }

		internal override byte[] Answer(byte[] frame)
		{
			byte[] r = new byte[64];
			r[0] = (byte)(frame[0] + 1);
			r[1] = 3;
			if (frame.Length < 2 || frame[1] != frame.Length) {
				r[2] = 14; // RFID_ERROR_CMD_INVALID_DATA_LENGTH
				return r;
			}
			lock (memory) {
				string tag = inField.FirstOrDefault();
				switch (frame[0]) {
				case 0x31: // inventory: count, PC+EPC length, PC, EPC
					r[3] = (byte)inField.Count;
					if (tag != null) {
						byte[] epc = Hex(tag);
						r[4] = (byte)(epc.Length + 2);
						r[5] = (byte)((epc.Length / 2) << 3);
						Array.Copy(epc, 0, r, 7, epc.Length);
						r[1] = (byte)(7 + epc.Length);
					}
					break;
				case 0x37: // read: bank, word address, password (4), word count -> words from byte 4
				case 0x35: // write: bank, word address, password (4), word count, data
					bool write = frame[0] == 0x35;
					if (frame.Length < 9 || (write && frame.Length != 9 + 2 * frame[8]))
						r[2] = 14;
					else if (tag == null)
						r[2] = 4; // RFID_ERROR_18K6C_NOREPLY
					else if (frame[2] != 3)
						r[2] = 15; // RFID_ERROR_CMD_INVALID_PARAMETER: only the user bank
					else if (frame[3] + frame[8] > UserWords || 4 + 2 * frame[8] > r.Length)
						r[2] = 131; // RFID_ERROR_6CTAG_MEMORY_OVERRUN
					else {
						ushort[] user = memory[tag];
						for (int i = 0; i < frame[8]; i++) {
							if (write)
								user[frame[3] + i] = (ushort)(frame[9 + 2 * i] << 8 | frame[10 + 2 * i]);
							else {
								r[4 + 2 * i] = (byte)(user[frame[3] + i] >> 8);
								r[5 + 2 * i] = (byte)user[frame[3] + i];
							}
						}
						if (!write) {
							r[3] = frame[8];
							r[1] = (byte)(4 + 2 * frame[8]);
						}
					}
					break;
				case 0xC0: // set power level
					PowerLevel = frame.Length > 2 ? frame[2] : 0;
					break;
				case 0xC2: // get power level
					r[3] = (byte)PowerLevel;
					r[1] = 4;
					break;
				case 0x02: // enter power state
					PowerState = frame.Length > 2 ? frame[2] : 0;
					break;
				}
			}
			return r;
		}

		static byte[] Hex(string hex)
		{
			return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
		}
	}

	// An MTP camera (still-image class, bulk endpoints); Android.Mtp.MtpDevice reads its folder.
	public class MtpCameraDevice : UsbDevice
	{
		internal MtpCameraDevice(string folder)
			: base(1193, 12698, new UsbInterface(6, new UsbEndpoint(0x81, UsbAddressing.XferBulk), new UsbEndpoint(0x02, UsbAddressing.XferBulk), new UsbEndpoint(0x83, UsbAddressing.XferInterrupt)))
		{
			Folder = folder;
		}

		public string Folder { get; set; }
	}
}

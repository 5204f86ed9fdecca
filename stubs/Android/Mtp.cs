// Stand-in for Android.Mtp: an MTP session with the host's USB camera (MtpCameraDevice). Its one
// storage holds the folder "DCIM" with one child folder holding the JPEG files of the camera's
// folder, newest last (handles grow as files appear, as a camera numbers its pictures).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Hardware.Usb;

namespace Android.Mtp
{
	public enum MtpFormat { Undefined = 12288, Association = 12289, ExifJpeg = 14337 }

	public class MtpObjectInfo : Java.Lang.Object
	{
		public int ObjectHandle { get; internal set; }
		public int StorageId { get; internal set; }
		public int ParentObject { get; internal set; }
		public string Name { get; internal set; }
		public int CompressedSize { get; internal set; }
		public MtpFormat Format { get; internal set; }
	}

	public class MtpDevice : Java.Lang.Object
	{
		const int Storage = 0x00010001, Dcim = 1, Folder = 2;
		static readonly Dictionary<string, int> handles = new Dictionary<string, int>();
		static int nextHandle = 3;
		readonly UsbDevice device;
		UsbDeviceConnection connection;

		public MtpDevice(UsbDevice device) { this.device = device; }

		public string DeviceName { get { return device.DeviceName; } }

		public bool Open(UsbDeviceConnection connection)
		{
			if (!(device is MtpCameraDevice) || connection == null || !connection.Usable || connection.Device != device)
				return false;
			this.connection = connection;
			return true;
		}

		public void Close() { connection = null; }

		bool Ready { get { return connection != null && connection.Usable; } }

		// The camera's JPEG files in handle order, each file numbered the first time it is seen.
		List<KeyValuePair<int, string>> Pictures()
		{
			string folder = ((MtpCameraDevice)device).Folder;
			var files = Directory.Exists(folder) ? new DirectoryInfo(folder).GetFiles()
				.Where(f => f.Extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || f.Extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
				.OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name).ToList() : new List<FileInfo>();
			lock (handles) {
				foreach (FileInfo f in files)
					if (!handles.ContainsKey(f.FullName))
						handles[f.FullName] = nextHandle++;
				return files.Select(f => new KeyValuePair<int, string>(handles[f.FullName], f.FullName)).OrderBy(p => p.Key).ToList();
			}
		}

		public int[] GetStorageIds()
		{
			return Ready ? new[] { Storage } : null;
		}

		// Parent 0 lists every object of the storage, -1 (0xFFFFFFFF) the storage's root.
		public int[] GetObjectHandles(int storageId, int format, int objectHandle)
		{
			// The format argument is ignored here, so every object of the asked parent comes back,
			// where Android lists only that format's objects unless it is 0.
			if (!Ready || storageId != Storage)
				return null;
			int[] pictures = Pictures().Select(p => p.Key).ToArray();
			if (objectHandle == 0)
				return new[] { Dcim, Folder }.Concat(pictures).ToArray();
			if (objectHandle == -1)
				return new[] { Dcim };
			if (objectHandle == Dcim)
				return new[] { Folder };
			if (objectHandle == Folder)
				return pictures;
			return new int[0];
		}

		public MtpObjectInfo GetObjectInfo(int objectHandle)
		{
			if (!Ready)
				return null;
			if (objectHandle == Dcim || objectHandle == Folder)
				return new MtpObjectInfo { ObjectHandle = objectHandle, StorageId = Storage, ParentObject = objectHandle == Dcim ? 0 : Dcim,
					Name = objectHandle == Dcim ? "DCIM" : "100CAMERA", Format = MtpFormat.Association };
			string path = Path(objectHandle);
			if (path == null)
				return null;
			return new MtpObjectInfo { ObjectHandle = objectHandle, StorageId = Storage, ParentObject = Folder,
				Name = System.IO.Path.GetFileName(path), CompressedSize = (int)new FileInfo(path).Length, Format = MtpFormat.ExifJpeg };
		}

		public byte[] GetObject(int objectHandle, int objectSize)
		{
			string path = Ready ? Path(objectHandle) : null;
			if (path == null)
				return null;
			byte[] data = File.ReadAllBytes(path);
			return data.Length > objectSize ? data.Take(objectSize).ToArray() : data;
		}

		string Path(int objectHandle)
		{
			return Pictures().Where(p => p.Key == objectHandle).Select(p => p.Value).FirstOrDefault();
		}
	}
}

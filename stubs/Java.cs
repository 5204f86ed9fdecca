// Stand-in for the Java side of Mono.Android (Java.Lang, Java.IO, Java.Util, Java.Interop): only the
// types and members the app calls. Objects get a handle so the JNIEnv stand-in can find them again.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Java.Lang
{
	public class Object : IDisposable
	{
		static readonly ConcurrentDictionary<IntPtr, object> handles = new ConcurrentDictionary<IntPtr, object>();
		static long next = 0;
		IntPtr handle;

		public IntPtr Handle {
			get {
				if (handle == IntPtr.Zero)
					handle = Register(this);
				return handle;
			}
		}

		public static IntPtr Register(object o)
		{
			IntPtr h = new IntPtr(Interlocked.Increment(ref next));
			handles[h] = o;
			return h;
		}

		public static object GetObject(IntPtr h)
		{
			object o;
			return handles.TryGetValue(h, out o) ? o : null;
		}

		public static void Forget(IntPtr h)
		{
			object o;
			handles.TryRemove(h, out o);
		}

		public virtual void Dispose()
		{
		}
	}

	public class Exception : System.Exception
	{
		public Exception() { }
		public Exception(string message) : base(message) { }
	}

	public static class Integer
	{
		/// <summary>
		/// Spaces around the number are trimmed here. Java's Integer.parseInt throws
		/// NumberFormatException for them, and it takes any radix from 2 to 36, where Convert takes
		/// only 2, 8, 10 and 16.
		/// </summary>
		public static int ParseInt(string s, int radix = 10) { return Convert.ToInt32(s.Trim(), radix); }
		public static string ToHexString(int i) { return Convert.ToString(i, 16); }
	}

	public static class Long
	{
		public static long ParseLong(string s, int radix = 10) { return Convert.ToInt64(s.Trim(), radix); }
	}
}

namespace Java.IO
{
	public class IOException : Java.Lang.Exception
	{
		public IOException() { }
		public IOException(string message) : base(message) { }
	}

	public class FileNotFoundException : IOException
	{
		public FileNotFoundException(string message) : base(message) { }
	}

	public class File : Java.Lang.Object
	{
		public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
		public File(string dir, string name) : this(System.IO.Path.Combine(dir, name)) { }
		public File(File dir, string name) : this(dir.AbsolutePath, name) { }
		public string AbsolutePath { get; private set; }
		public string Path { get { return AbsolutePath; } }
		public string Name { get { return System.IO.Path.GetFileName(AbsolutePath); } }
		public bool Exists() { return System.IO.File.Exists(AbsolutePath) || System.IO.Directory.Exists(AbsolutePath); }
		public override string ToString() { return AbsolutePath; }
	}

	public class FileOutputStream : Java.Lang.Object
	{
		System.IO.FileStream stream;

		public FileOutputStream(string path)
		{
			try {
				stream = new System.IO.FileStream(path, System.IO.FileMode.Create);
			} catch (System.Exception e) {
				throw new FileNotFoundException(path + ": " + e.Message);
			}
		}
		public FileOutputStream(File file) : this(file.AbsolutePath) { }
		public void Write(byte[] data) { stream.Write(data, 0, data.Length); }
		public void Flush() { stream.Flush(); }
		public void Close() { stream.Close(); }
	}
}

namespace Java.Util
{
	public class LinkedList : Java.Lang.Object
	{
		readonly System.Collections.Generic.LinkedList<object> items = new System.Collections.Generic.LinkedList<object>();
		public bool IsEmpty { get { lock (items) return items.Count == 0; } }
		public bool Add(object o) { lock (items) items.AddLast(o); return true; }
		public void Clear() { lock (items) items.Clear(); }
		public object RemoveFirst()
		{
			lock (items) {
				// An empty list throws InvalidOperationException here. Java throws
				// NoSuchElementException.
				if (items.Count == 0)
					throw new InvalidOperationException("NoSuchElementException");
				object o = items.First.Value;
				items.RemoveFirst();
				return o;
			}
		}
	}

	public interface IEnumeration
	{
		bool HasMoreElements { get; }
		Java.Lang.Object NextElement();
	}
}

namespace Java.Interop
{
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute() { }
		public ExportAttribute(string name) { Name = name; }
		public string Name { get; set; }
	}
}

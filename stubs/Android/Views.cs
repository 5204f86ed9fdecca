// Stand-in for Android.Views and Android.Views.InputMethods: views with ids, tags, clicks, measure
// and layout; views built from the app's Resources/layout/*.axml (element names give the classes,
// @+id/name the app's Resource.Id value); windows, keys, surfaces and the keyboard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
	public enum MeasureSpecMode { Unspecified = 0, AtMost = -2147483648, Exactly = 1073741824 }

	public class View : Java.Lang.Object
	{
		public interface IOnClickListener
		{
			void OnClick(View v);
		}

		public static class MeasureSpec
		{
			public static int MakeMeasureSpec(int size, MeasureSpecMode mode) { return (size & 0x3FFFFFFF) | (int)mode; }
			public static MeasureSpecMode GetMode(int spec) { return (MeasureSpecMode)(spec & unchecked((int)0xC0000000)); }
			public static int GetSize(int spec) { return spec & 0x3FFFFFFF; }
		}

		IOnClickListener listener;
		bool laidOut;

		public View(Context context) { Context = context; Clickable = true; }

		public Context Context { get; private set; }
		public int Id { get; set; }
		public Java.Lang.Object Tag { get; set; }
		public ViewStates Visibility { get; set; }
		public bool Clickable { get; set; }
		public bool DrawingCacheEnabled { get; set; }
		public ViewGroup.LayoutParams LayoutParameters { get; set; }
		public ViewGroup Parent { get; internal set; }
		public object ApplicationWindowToken { get { return this; } }
		public int Left { get; private set; }
		public int Top { get; private set; }
		public int Right { get; private set; }
		public int Bottom { get; private set; }
		public int Width { get { return Right - Left; } }
		public int Height { get { return Bottom - Top; } }
		public int MeasuredWidth { get; private set; }
		public int MeasuredHeight { get; private set; }
		public int SuggestedMinimumWidth { get { return 0; } }
		public int SuggestedMinimumHeight { get { return 0; } }

		public event EventHandler Click;

		public void SetOnClickListener(IOnClickListener l) { listener = l; }

		// A tap: the listener, then the Click handlers, as Android's click dispatch does.
		public bool PerformClick()
		{
			if (!Clickable)
				return false;
			if (listener != null)
				listener.OnClick(this);
			if (Click != null)
				Click(this, EventArgs.Empty);
			return listener != null || Click != null;
		}

		public bool RequestFocus() { return true; }

		public void RequestLayout()
		{
			Activity act = AndroidHost.CurrentActivity;
			if (act != null && laidOut)
				AndroidHost.Post(() => AndroidHost.LayoutPass(act));
		}

		public void Measure(int widthSpec, int heightSpec) { OnMeasure(widthSpec, heightSpec); }

		protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			SetMeasuredDimension(ResolveSize(SuggestedMinimumWidth, widthMeasureSpec), ResolveSize(SuggestedMinimumHeight, heightMeasureSpec));
		}

		protected void SetMeasuredDimension(int w, int h) { MeasuredWidth = w; MeasuredHeight = h; }

		public static int ResolveSize(int size, int spec)
		{
			switch (MeasureSpec.GetMode(spec)) {
			case MeasureSpecMode.Exactly: return MeasureSpec.GetSize(spec);
			case MeasureSpecMode.AtMost: return Math.Min(size, MeasureSpec.GetSize(spec));
			}
			return size;
		}

		public void Layout(int l, int t, int r, int b)
		{
			bool changed = !laidOut || l != Left || t != Top || r != Right || b != Bottom;
			Left = l; Top = t; Right = r; Bottom = b;
			laidOut = true;
			OnLayout(changed, l, t, r, b);
		}

		protected virtual void OnLayout(bool changed, int l, int t, int r, int b) { }

		/// <summary>
		/// Ids start at 0 here, where Android starts them at NO_ID (-1) and a search for NO_ID
		/// gives null; so FindViewById(0) here matches the first view never given an id.
		/// </summary>
		public virtual View FindViewById(int id) { return Id == id ? this : null; }

		public T FindViewById<T>(int id) where T : View { return (T)FindViewById(id); }

		public virtual IEnumerable<View> SelfAndDescendants() { yield return this; }

		public void Destroy() { }
	}

	public class ViewGroup : View
	{
		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1;
			public const int WrapContent = -2;
			public LayoutParams(int width, int height) { Width = width; Height = height; }
			public LayoutParams(LayoutParams source) : this(source != null ? source.Width : MatchParent, source != null ? source.Height : MatchParent) { }
			public int Width { get; set; }
			public int Height { get; set; }
		}

		readonly List<View> children = new List<View>();

		public ViewGroup(Context context) : base(context) { }

		public bool AlwaysDrawnWithCacheEnabled { get; set; }
		public int ChildCount { get { return children.Count; } }
		public View GetChildAt(int index) { return children[index]; }

		/// <summary>
		/// Android throws when the child already has a parent; this one adds it anyway and moves
		/// its Parent to this group without removing it from the old one.
		/// </summary>
		public void AddView(View child)
		{
			children.Add(child);
			child.Parent = this;
		}

		/// <summary>
		/// Android also detaches the removed children, so their parent becomes null; here each
		/// keeps this group as its Parent.
		/// </summary>
		public void RemoveAllViews() { children.Clear(); }

		public virtual void ChildDrawableStateChanged(View child) { }

		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
			foreach (View c in children.ToArray())
				c.Measure(MeasureSpec.MakeMeasureSpec(MeasuredWidth, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(MeasuredHeight, MeasureSpecMode.Exactly));
		}

		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			// Android leaves onLayout abstract for each layout class to place its children; here
			// every child fills the group from its top-left corner, whatever its layout
			// parameters.
			foreach (View c in children.ToArray())
				c.Layout(0, 0, r - l, b - t);
		}

		public override View FindViewById(int id)
		{
			if (Id == id)
				return this;
			foreach (View c in children.ToArray()) {
				View v = c.FindViewById(id);
				if (v != null)
					return v;
			}
			return null;
		}

		public override IEnumerable<View> SelfAndDescendants()
		{
			yield return this;
			foreach (View c in children.ToArray())
				foreach (View v in c.SelfAndDescendants())
					yield return v;
		}
	}

	public class LayoutInflater : Java.Lang.Object
	{
		readonly Context context;
		LayoutInflater(Context context) { this.context = context; }

		public static LayoutInflater From(Context context) { return new LayoutInflater(context); }

		static Type Designer(string kind)
		{
			return AndroidHost.AppAssembly.GetTypes().First(t => t.FullName.EndsWith(".Resource+" + kind));
		}

		public static string ResourceName(string kind, int value)
		{
			return Designer(kind).GetFields(BindingFlags.Public | BindingFlags.Static)
				.Where(f => Convert.ToInt32(f.GetValue(null)) == value).Select(f => f.Name).FirstOrDefault();
		}

		public View Inflate(int resource, ViewGroup root)
		{
			string name = ResourceName("Layout", resource);
			XDocument doc = XDocument.Load(Path.Combine(AndroidHost.AppDir, "Resources", "layout", name + ".axml"));
			View view = Build(doc.Root);
			if (root != null)
				root.AddView(view);
			// Android's Inflate with a root attaches the view and returns the root; this one
			// returns the inflated view whether or not a root was given.
			return view;
		}

		View Build(XElement e)
		{
			string name = e.Name.LocalName;
			Type type = name.Contains(".") ? AndroidHost.FindType(name)
				: new[] { "Android.Widget.", "Android.Webkit.", "Android.Views." }.Select(ns => typeof(View).Assembly.GetType(ns + name)).FirstOrDefault(t => t != null);
			if (type == null)
				throw new InvalidOperationException("layout: no view class for " + name);
			View view = (View)Activator.CreateInstance(type, context);
			string id = (string)e.Attribute(AndroidHost.AndroidNs + "id");
			if (id != null)
				view.Id = Convert.ToInt32(Designer("Id").GetField(id.Substring(id.IndexOf('/') + 1)).GetValue(null));
			string text = (string)e.Attribute(AndroidHost.AndroidNs + "text");
			if (text != null && view is Android.Widget.TextView)
				((Android.Widget.TextView)view).Text = text;
			if ((string)e.Attribute(AndroidHost.AndroidNs + "visibility") == "gone")
				view.Visibility = ViewStates.Gone;
			// Android reads layout_width and layout_height from the element; this stub ignores
			// them and gives every view MatchParent both ways.
			view.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
			foreach (XElement child in e.Elements())
				((ViewGroup)view).AddView(Build(child));
			return view;
		}
	}

	[Flags]
	public enum WindowManagerFlags
	{
		DimBehind = 0x2, BlurBehind = 0x4, NotTouchable = 0x10, NotTouchModal = 0x20, KeepScreenOn = 0x80,
		ShowWhenLocked = 0x80000, TurnScreenOn = 0x200000, DismissKeyguard = 0x400000
	}

	public class WindowManagerLayoutParams : Java.Lang.Object
	{
		public int X, Y, Width = -1, Height = -1;
		public float Alpha = 1;
	}

	public class Window : Java.Lang.Object
	{
		public WindowManagerFlags Flags { get; private set; }
		public WindowManagerLayoutParams Attributes { get; set; } = new WindowManagerLayoutParams();
		public void AddFlags(WindowManagerFlags f) { Flags |= f; }
		public void ClearFlags(WindowManagerFlags f) { Flags &= ~f; }
		public void SetFlags(WindowManagerFlags f, WindowManagerFlags mask) { Flags = (Flags & ~mask) | (f & mask); }
	}

	public interface IWindowManager
	{
		Display DefaultDisplay { get; }
	}

	public class WindowManager : Java.Lang.Object, IWindowManager
	{
		public static readonly WindowManager Default = new WindowManager();
		public Display DefaultDisplay { get { return new Display(); } }
	}

	public enum SurfaceOrientation { Rotation0 = 0, Rotation90 = 1, Rotation180 = 2, Rotation270 = 3 }

	public class Display : Java.Lang.Object
	{
		public int Width { get { return AndroidHost.ScreenWidth; } }
		public int Height { get { return AndroidHost.ScreenHeight; } }
		public int Orientation { get { return (int)SurfaceOrientation.Rotation0; } }
	}

	public enum Keycode { Home = 3, Back = 4, VolumeUp = 24, VolumeDown = 25, Enter = 66, Menu = 82 }
	public enum KeyEventActions { Down = 0, Up = 1 }

	public class KeyEvent : Java.Lang.Object
	{
		public KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }
		public KeyEventActions Action { get; private set; }
		public Keycode KeyCode { get; private set; }
	}

	public enum SurfaceType { Normal = 0, PushBuffers = 3 }

	public class Surface : Java.Lang.Object
	{
	}

	public interface ISurfaceHolderCallback
	{
		void SurfaceCreated(ISurfaceHolder holder);
		void SurfaceChanged(ISurfaceHolder holder, Android.Graphics.Format format, int width, int height);
		void SurfaceDestroyed(ISurfaceHolder holder);
	}

	public interface ISurfaceHolder
	{
		Surface Surface { get; }
		void AddCallback(ISurfaceHolderCallback callback);
		void SetType(SurfaceType type);
		void SetFixedSize(int width, int height);
	}

	// The surface exists while its activity is on screen: created and sized on resume, destroyed
	// on pause.
	public class SurfaceView : View, ISurfaceHolder
	{
		readonly List<ISurfaceHolderCallback> callbacks = new List<ISurfaceHolderCallback>();
		Surface surface;

		public SurfaceView(Context context) : base(context) { }

		public ISurfaceHolder Holder { get { return this; } }
		public Surface Surface { get { return surface; } }
		public void AddCallback(ISurfaceHolderCallback callback) { callbacks.Add(callback); }
		/// <summary>
		/// Android's SetFixedSize sizes the surface buffer and reports the new size through
		/// SurfaceChanged; here both calls are ignored.
		/// </summary>
		public void SetType(SurfaceType type) { }
		public void SetFixedSize(int width, int height) { }

		internal void Show()
		{
			if (surface != null)
				return;
			surface = new Surface();
			foreach (ISurfaceHolderCallback c in callbacks.ToArray())
				c.SurfaceCreated(this);
			foreach (ISurfaceHolderCallback c in callbacks.ToArray())
				c.SurfaceChanged(this, Android.Graphics.Format.Rgba8888, Width > 0 ? Width : AndroidHost.ScreenWidth, Height > 0 ? Height : AndroidHost.ScreenHeight);
		}

		internal void Hide()
		{
			if (surface == null)
				return;
			foreach (ISurfaceHolderCallback c in callbacks.ToArray())
				c.SurfaceDestroyed(this);
			surface = null;
		}
	}
}

namespace Android.Views.InputMethods
{
	public enum ShowFlags { Implicit = 1, Forced = 2 }
	public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1 }

	// The soft keyboard: the host prints when it is shown or hidden.
	public class InputMethodManager : Java.Lang.Object
	{
		public static readonly InputMethodManager Default = new InputMethodManager();
		public bool Shown { get; private set; }

		public bool ShowSoftInput(View view, ShowFlags flags)
		{
			Shown = true;
			AndroidHost.Print("keyboard: shown");
			return true;
		}

		/// <summary>
		/// Android toggles the keyboard here; this one leaves Shown unchanged and prints nothing.
		/// </summary>
		public void ToggleSoftInput(ShowFlags show, HideSoftInputFlags hide) { }

		public bool HideSoftInputFromWindow(object token, HideSoftInputFlags flags)
		{
			Shown = false;
			AndroidHost.Print("keyboard: hidden");
			return true;
		}
	}
}

// Stand-in for Android.App: activities on the host's stack (lifecycle, results, content views from
// the app's layouts), the application context, pending broadcasts and the activity attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
	public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }

	public class Application : Context
	{
	}

	public class Activity : Context
	{
		internal Activity caller;
		internal int requestCode = -1;
		internal Result resultCode = Result.Canceled;
		internal Intent resultData;
		internal bool finishing;
		internal readonly List<View> roots = new List<View>();
		readonly Window window = new Window();

		public Intent Intent { get; set; }
		public Window Window { get { return window; } }
		public IWindowManager WindowManager { get { return Android.Views.WindowManager.Default; } }
		public ScreenOrientation RequestedOrientation { get; set; }
		public bool IsFinishing { get { return finishing; } }

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnNewIntent(Intent intent) { }
		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
		public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e) { return false; }
		public virtual void OnBackPressed() { Finish(); }

		internal void Create() { OnCreate(null); }
		internal void Resume()
		{
			OnResume();
			AndroidHost.LayoutPass(this);
			foreach (SurfaceView s in AndroidHost.AllViews(this).OfType<SurfaceView>().ToList())
				s.Show();
		}
		internal void Pause()
		{
			OnPause();
			foreach (SurfaceView s in AndroidHost.AllViews(this).OfType<SurfaceView>().ToList())
				s.Hide();
		}
		internal void Destroy() { OnDestroy(); }
		internal void ActivityResult(int code, Result result, Intent data) { OnActivityResult(code, result, data); }

		/// <summary>
		/// This stub ignores the theme, unlike Android, where SetTheme changes the theme used by
		/// views created afterward.
		/// </summary>
		public void SetTheme(int theme) { }

		public void SetContentView(int layoutResId)
		{
			SetContentView(LayoutInflater.From(this).Inflate(layoutResId, null));
		}

		public void SetContentView(View view)
		{
			roots.Clear();
			roots.Add(view);
		}

		public void AddContentView(View view, ViewGroup.LayoutParams p)
		{
			view.LayoutParameters = p;
			roots.Add(view);
		}

		public View FindViewById(int id)
		{
			foreach (View root in roots.ToArray()) {
				View v = root.FindViewById(id);
				if (v != null)
					return v;
			}
			return null;
		}

		public T FindViewById<T>(int id) where T : View
		{
			return (T)FindViewById(id);
		}

		public void RunOnUiThread(Action action)
		{
			AndroidHost.RunOnUi(action);
		}

		public override void StartActivity(Intent intent)
		{
			AndroidHost.Launch(intent, this, -1);
		}

		public void StartActivityForResult(Intent intent, int requestCode)
		{
			AndroidHost.Launch(intent, this, requestCode);
		}

		public void StartActivityForResult(Type type, int requestCode)
		{
			StartActivityForResult(new Intent(this, type), requestCode);
		}

		public void SetResult(Result resultCode)
		{
			this.resultCode = resultCode;
		}

		public void SetResult(Result resultCode, Intent data)
		{
			this.resultCode = resultCode;
			resultData = data;
		}

		public virtual void Finish()
		{
			if (finishing)
				return;
			finishing = true;
			AndroidHost.Finished(this);
		}
	}

	public class PendingIntent : Java.Lang.Object
	{
		public Intent Intent { get; private set; }

		/// <summary>
		/// This stub ignores requestCode and flags and returns a new PendingIntent on every call.
		/// Android can instead return an existing PendingIntent that matches the same intent and
		/// request code, depending on the flags.
		/// </summary>
		public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, int flags)
		{
			return new PendingIntent { Intent = intent };
		}

		public void Send()
		{
			AndroidHost.Broadcast(Intent);
		}

		// Broadcasts a copy of the intent with extras filled in by the sender, as the system does.
		public void SendWithExtras(Action<Intent> fill)
		{
			Intent copy = new Intent(Intent);
			fill(copy);
			AndroidHost.Broadcast(copy);
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions) { Actions = actions; }
		public string[] Actions { get; private set; }
		public string[] Categories { get; set; }
		public string DataMimeType { get; set; }
	}
}

namespace Android
{
	public static class Resource
	{
		public static class Style
		{
			public const int ThemeNoTitleBarFullscreen = 16973841;
		}
	}
}

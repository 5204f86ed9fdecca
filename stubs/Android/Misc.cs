// Stand-in for Android.OS.Vibrator (a vibration is printed by the host) and for namespaces the app
// only imports (Android.Locations, Android.Database, Android.Animation, Android.Views.Animations,
// Android.Graphics.Drawables): one empty type each, so that the imports resolve.
using Android.App;

namespace Android.OS
{
	public class Vibrator : Java.Lang.Object
	{
		public static readonly Vibrator Default = new Vibrator();

		public bool HasVibrator { get { return true; } }

		public void Vibrate(long milliseconds)
		{
			AndroidHost.Print("vibrate: " + milliseconds + " ms");
		}
	}
}

namespace Android.Locations
{
	public class LocationManager : Java.Lang.Object { }
}

namespace Android.Database
{
	public interface ICursor { }
}

namespace Android.Animation
{
	public class ValueAnimator : Java.Lang.Object { }
}

namespace Android.Views.Animations
{
	public class AlphaAnimation : Java.Lang.Object { }
}

namespace Android.Graphics.Drawables
{
	public class BitmapDrawable : Java.Lang.Object { }
}

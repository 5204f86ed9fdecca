using Android.App;
using Android.Content;
using Android.Widget;
using Android.OS;
using Android.Runtime;
using Xamarin.Forms;

using Xamarin.Forms.Platform.Android;

namespace NativeUI
{
    /// <summary>
    /// Handling size and orientation changes here stops rotation from recreating the activity and
    /// losing typed input. It is not the launcher; NativeUIWrapper.startActivity opens it.
    /// </summary>
    [Activity(Label = "test.Droid", Icon = "@drawable/icon", MainLauncher = false, ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation)]
    public class NativeUIActivity : FormsApplicationActivity
    {
        //initialize and set the new form
        protected override void OnCreate(Android.OS.Bundle bundle)
			{

				// Forms.Init must run before LoadApplication builds any Forms page.
				base.OnCreate (bundle);

				//new application
				Xamarin.Forms.Forms.Init (this, bundle);

				//create buttoncodepage as a new app
				LoadApplication (new App ());
			}
    }
}

/*
 * Static entry points that host Android code calls to launch NativeUIActivity and to update the
 * page most recently built, reached through ButtonCodePage.Instance. The tag and color updates
 * return at once while the numpad is shown, because the tagReads label exists only in the
 * non-numpad layout.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace NativeUI
{
    //native ui wrapper
    public class NativeUIWrapper
    {
        //constructor
        public NativeUIWrapper()
        {
        }

        //Start Activity Method for UI
        public static void startActivity(Activity a)
        {
            a.StartActivity(typeof(NativeUIActivity));
        }

		public static void displayTagRead(string tagID) {
			if (ButtonCodePage.showNumpad) {
				return;
			}
			try {
          // The newest read goes on top, so text "A" plus tagID "B" gives "B\nA".
          ButtonCodePage.Instance.tagReads.Text = tagID + "\n" + ButtonCodePage.Instance.tagReads.Text;
		} catch(Exception ex){

          // Failures, for example when no page has been created yet, are only written to the
          // console.
          System.Console.WriteLine ("exception: " + ex);

        }
		}

		public static void changeBackgroundColor(String colorStr){
			if (ButtonCodePage.showNumpad) {
				return;
			}

				Color color;
				System.Console.WriteLine ("changeBackgroundColor: " + colorStr);
				// Matching is exact and case-sensitive, so "Green" or any other string gives
				// black.
				if (colorStr == "green") {
					color = Color.Green;
				} else if (colorStr == "red") {
					color = Color.Red;
				} else {
					color = Color.Black;
				}
				ButtonCodePage.Instance.layout.BackgroundColor = color;
		}


		public static bool isNumpadActive(){
			return ButtonCodePage.showNumpad;
		}


    }
}

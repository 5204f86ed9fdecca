/*
 * Shows a web view for a social or custom page and closes it on request. OnCreate loads
 * FSUtil.socialUrl, or FSUtil.customUrl when the default social view is off, through an FSWebView
 * held in a static field. It stores itself in the static Instance so that stopSocialView and
 * goBack can reach it from other code. The close button and a third Back or Menu press close it,
 * after reporting through FSUtil or a customWebViewTransition JavaScript call. CustomWebViewClient
 * keeps page loads in the same view and hands each finished URL to FSUtil.processLoadFinished
 * until it has asked to finish; load errors become the same error or cancel reporting.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Webkit;

namespace Fish
{
	[Activity(Label = "FragmentActivity")]
	public class FacebookView : Activity
	{
		/// <summary>
		/// Static and shared by Back and Menu, so mixed presses count together. A count left by an
		/// instance closed through the button carries over to the next instance, because only the
		/// third-press branches reset it.
		/// </summary>
		public static int backCount = 0;
		public static FSWebView web_view;
		Button button;

		protected Activity _act;
		public static FacebookView Instance = null;
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			Instance = this;
			if (FSUtil.orientation == Android.Content.Res.Orientation.Landscape)
				RequestedOrientation = ScreenOrientation.Landscape;
			
			// Set our view from the "FacebookView" layout resource
			SetContentView(Resource.Layout.FacebookView);
			FSUtil.FSLog("debug", "Facebook view started");
			
			FSApplication fsApp = FSApplication.GetInstance();
			fsApp.init();
			String fb_app_id = fsApp.FbAppId;
			String fb_scope = fsApp.FbScope;

			web_view = new FSWebView(this, this.FindViewById<Android.Webkit.WebView> (Resource.Id.webview2), false);
			

			FSUtil.FSLog ("fb app id", fb_app_id);
			FSUtil.FSLog("fb scope", fb_scope);
			string fburl =FSUtil.socialUrl;
			if (!FSUtil.usingDefaultSocialView)
				fburl = FSUtil.customUrl;
			FSUtil.FSLog("fburl", fburl);
			web_view.LoadUrl(fburl);
			
			
			button = this.FindViewById<Button>(Resource.Id.closeButton);
			button.Click += button_Click;
			
		}

		private Activity Act {
			get;
			set;
		}

		/// <summary>
		/// Finishes through stopSocialView, so it closes the instance last stored in Instance,
		/// which is not necessarily this one.
		/// </summary>
		void button_Click(object sender, System.EventArgs e) {
			if (!FSUtil.usingDefaultSocialView)
				MainClass.jsCall("customWebViewTransition(\'cancel\');");
			else {
				FSUtil.authorizationComplete ("");
			}
			stopSocialView ();
		}

	
		public void stop() {
			FSUtil.FSLog("debug", "FB view stop called");
			
			Finish ();
		}

		public static void stopSocialView() {
			FSUtil.FSLog("debug", "FB view stop called");
			Instance.Finish ();
		}

		public static void goBack() {
			
			web_view.web_view.GoBack ();
		}
		
		public override bool OnKeyDown([GeneratedEnum] Android.Views.Keycode keyCode, KeyEvent e) {
			
			// Starting from 0, the first two presses only count. The third makes backCount 3,
			// which exceeds 2, so the activity closes and the count returns to 0. Both keys return
			// true either way, so the system never handles them.
			if (keyCode == Keycode.Back) {  
				
		        backCount++;
		        if (backCount > 2) {
						FSUtil.restart (false);
					Finish ();
					backCount = 0;
		        }
		      return true;
			}
			if (keyCode == Keycode.Menu) {  
				
				backCount++;
				if (backCount > 2) {
					FSUtil.authorizationComplete("");
					Finish ();
					backCount = 0;
				}
				return true;
			}
			
			return base.OnKeyDown(keyCode, e);
		}
	}	


	public class CustomWebViewClient : WebViewClient
	{
		protected Activity _act;
		private bool didRequestFinish=false;
		public CustomWebViewClient(Activity activity) {
			Act= activity;
			didRequestFinish = false;
		}
		private Activity Act {
			get;
			set;
		}

		public void finish() {
			if (!FSUtil.usingDefaultSocialView)
					MainClass.jsCall("customWebViewTransition(\'cancel\');");
			didRequestFinish = true;
			Act.Finish ();
		}

		/// <summary>
		/// Loads every URL in this same view and returns true, so no link is passed on to another
		/// app.
		/// </summary>
		public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView view, string url)
		{
			view.LoadUrl (url);
			return true;
		}
		
	
		public override void OnPageFinished(WebView view, string url)
		{
			FSUtil.FSLog ("url", url);
			view.ClearCache (true);
			FSRemote.checkinreported = false;

			// After finish has run, pages that complete late are only logged, so they produce no
			// result for the app.
			if (didRequestFinish) {
				FSUtil.FSLog("CustomWebViewClient","url page finished after activity finish -- ignoring");
			} else
				FSUtil.processLoadFinished (url);
		}

		public override void OnReceivedError(WebView view, Android.Webkit.ClientError errorCode, string description, string failingUrl)      
		{
			// if url is the market url, return back because the android market is probably not installed
			FSUtil.FSLog ("webviewError", "[" + errorCode.ToString() + "] " + description + ": " + failingUrl);
			if (failingUrl.Contains ("market://")) 
			{
				view.GoBack();
				return;
				
			}
			
			else {
				if (FSUtil.usingDefaultSocialView)
					FSUtil.authorizationComplete("");
				else
					MainClass.jsCall("customWebViewTransition(\'error\');");
				// In custom mode finish also calls customWebViewTransition('cancel'), so an error
				// there sends 'error' and then 'cancel'.
				finish ();
			}
		}
	}
}

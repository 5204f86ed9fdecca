/*
 * Drives the barcode scanner, the social sign-in view and the launching of outside apps through
 * the host's command line, then checks the intents, page calls and loads the host prints and which
 * activity is on top. Js turns a function name and a JSON argument array into a "js" command.
 * OpenSocial sets FSUtil's social fields and then waits until the view loads its start page.
 * Restore runs in finally after every social test. It closes any leftover activity and puts
 * FSUtil's social fields and FacebookView.backCount back, because one app instance serves all
 * tests and later tests expect MainClass on top with defaults.
 */
using System.IO;
using System.Linq;
using Android.App;
using Xunit;

namespace Fish.Tests
{
	// Jobs 18, 19 and 21: the barcode scanner, the social view and outside apps.
	public class ActivityTests
	{
		const string Social = "https://social.example/login";

		/// <summary>
		/// The JSON is built by concatenation, so args must already be JSON array text such as "[]"
		/// or "[\"x\"]". The result is null when expect is null, or when no printed line contains
		/// expect before App.Run's timeout.
		/// </summary>
		static string Js(string func, string args, string expect = null)
		{
			return App.Run("js {\"func\":\"" + func + "\",\"args\":" + args + "}", expect);
		}

		[Theory]
		[InlineData("12345", "12345")]
		[InlineData("a\"b\\c", "a\\\"b\\\\c")] // escapeJsString
		public void ScannedBarcodeReachesThePage(string code, string script)
		{
			Assert.NotNull(Js("scanBarcode", "[]", "intent: action=com.google.zxing.client.android.SCAN"));
			// "result ok" hands the scanner's result back to the app. The page then gets the code
			// inside a quoted script, with quotes and backslashes escaped: a"b\c arrives as
			// a\"b\\c.
			Assert.Equal("page: rfidRead(\"" + script + "\")", App.Run("result ok " + code, "page: rfidRead("));
			Assert.Equal(code, FSUtil.lastRfid);
			// lastRfid is shared static state, so it is cleared here to keep later tests from
			// seeing this code.
			FSUtil.lastRfid = "";
		}

		[Fact]
		public void CancelledScanGivesAnEmptyRead()
		{
			Assert.NotNull(Js("scanBarcode", "[]", "intent: action=com.google.zxing.client.android.SCAN"));
			Assert.Equal("page: rfidRead(\"\")", App.Run("result cancel", "page: rfidRead("));
		}

		static void OpenSocial(bool defaultView, string customUrl)
		{
			FSUtil.socialUrl = Social;
			FSUtil.usingDefaultSocialView = defaultView;
			FSUtil.customUrl = customUrl;
			// The view loads socialUrl when the default view is used, and otherwise customUrl. So
			// the expected load line is picked the same way.
			Assert.NotNull(Js("startSocialView", "[\"\"]", "load: " + (defaultView ? Social : customUrl)));
		}

		static void Restore()
		{
			// Leave finishes whatever activity is still on top and waits for MainClass. This
			// matters when an assertion failed while the view was open.
			CameraTests.Leave();
			FSUtil.socialUrl = FSUtil.customUrl = "";
			FSUtil.usingDefaultSocialView = true;
			FacebookView.backCount = 0;
		}

		[Fact]
		public void SignInRedirectCompletesAndCloses()
		{
			try {
				OpenSocial(true, "");
				// A redirect whose fragment carries access_token=abc passes "abc" to
				// authorizationComplete. The view then closes back to MainClass.
				Assert.NotNull(App.Run("navigate https://social.example/done#access_token=abc&expires_in=60", "page: authorizationComplete(\"abc\");"));
				Assert.True(AndroidHost.WaitFor(() => AndroidHost.CurrentActivity is MainClass));
			} finally {
				Restore();
			}
		}

		// The close button, and a page that fails to load, in the default and in a custom view.
		[Theory]
		[InlineData(true, "https://custom.example/", "click closeButton", "page: authorizationComplete(\"\");")]
		[InlineData(false, "https://custom.example/", "click closeButton", "page: customWebViewTransition('cancel');")]
		[InlineData(true, "file:///missing/t4.html", "navigate file:///missing/t4.html", "page: authorizationComplete(\"\");")]
		[InlineData(false, "file:///missing/t4.html", null, "page: customWebViewTransition('error');")]
		public void CloseAndLoadErrorEndTheView(bool defaultView, string url, string command, string told)
		{
			try {
				// The output count is taken before OpenSocial so that the wait can also see lines
				// printed while the view opens. In the last case nothing is typed, and the load
				// error comes from opening alone.
				int from = AndroidHost.OutputCount;
				OpenSocial(defaultView, url);
				// A null command means the page fails on its own. The custom view then reports
				// 'error' without any input.
				if (command != null)
					App.Run(command);
				Assert.NotNull(AndroidHost.WaitForOutput(from, told));
				Assert.True(AndroidHost.WaitFor(() => AndroidHost.CurrentActivity is MainClass));
			} finally {
				Restore();
			}
		}

		// Back and Menu share one count; the third press ends the view.
		[Theory]
		[InlineData("back", "back", "back", "load: file://")]
		[InlineData("menu", "menu", "menu", "page: authorizationComplete(\"\");")]
		[InlineData("back", "back", "menu", "page: authorizationComplete(\"\");")]
		public void ThirdKeyPressEndsTheView(string k1, string k2, string k3, string told)
		{
			try {
				OpenSocial(true, "");
				App.Run("key " + k1);
				App.Run("key " + k2);
				// After two presses the count is 2 and the view is still open. Only the third
				// press closes it.
				Assert.IsType<FacebookView>(AndroidHost.CurrentActivity);
				Assert.NotNull(App.Run("key " + k3, told));
				Assert.True(AndroidHost.WaitFor(() => AndroidHost.CurrentActivity is MainClass));
				Assert.Equal(0, FacebookView.backCount);
			} finally {
				Restore();
			}
		}

		[Fact]
		public void GoBackThenStop()
		{
			try {
				OpenSocial(true, "");
				App.Run("navigate https://social.example/step2");
				// After navigating to step2, socialViewGoBack returns the view to the login page
				// it started on.
				Assert.NotNull(Js("socialViewGoBack", "[]", "load: " + Social));
				Js("stopSocialView", "[]");
				Assert.True(AndroidHost.WaitFor(() => AndroidHost.CurrentActivity is MainClass));
			} finally {
				Restore();
			}
		}

		// The installer is asked once; the copy marks the apk installed until deleteApk.
		[Fact]
		public void LoadApkInstallsOnceAndDeleteApkRemovesIt()
		{
			string root = FSUtil.files.DefaultRoot;
			try {
				int from = AndroidHost.OutputCount;
				Js("loadApk", "[\"Kiosk.apk\"]");
				Js("loadApk", "[\"Kiosk.apk\"]");
				// Two loadApk calls must produce exactly one installer intent. The second call
				// finds the copy already present and asks nothing.
				Assert.Equal(new[] { "intent: action=android.intent.action.VIEW data=file://" + root + "apk/Kiosk.apk type=application/vnd.android.package-archive" },
					AndroidHost.OutputSince(from).Where(l => l.StartsWith("intent:")));
				Assert.NotNull(Js("testBarcodeEnabled", "[\"Kiosk.apk\"]", "page: barcodeEnabled()"));
				Js("deleteApk", "[\"Kiosk.apk\"]");
				Assert.False(File.Exists(root + "Kiosk.apk"));
				// testBarcodeEnabled answers barcodeEnabled while the copy in DefaultRoot exists,
				// and barcodeDisabled once deleteApk has removed it.
				Assert.NotNull(Js("testBarcodeEnabled", "[\"Kiosk.apk\"]", "page: barcodeDisabled()"));
			} finally {
				// The copy and the apk folder are removed even when an assertion failed, so a
				// rerun starts with no installed mark.
				File.Delete(root + "Kiosk.apk");
				if (Directory.Exists(root + "apk"))
					Directory.Delete(root + "apk", true);
			}
		}

		[Theory]
		[InlineData("launchActivity", "[\"com.other.app\"]", "intent: action=android.intent.action.MAIN package=com.other.app")]
		[InlineData("startMiniMe", "[]", "intent: action=com.mti.rfid.minime.RfidContainer.start")]
		public void OutsideAppIsStarted(string func, string args, string intent)
		{
			// Each case passes once the expected intent line is printed for that function.
			Assert.NotNull(Js(func, args, intent));
		}
	}
}

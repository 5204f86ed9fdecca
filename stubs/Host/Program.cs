// The start: a short host program that does Android's part and no more. It starts the manifest's
// launcher activity, runs the UI thread, prints what the page receives, and reads typed lines for
// what a person or a device does. With a first argument it runs one of the stand-in servers.
using System;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Webkit;

namespace Host
{
	/// <summary>
	/// Dispatches on its first argument: backend, reader or minime-service runs that server, and
	/// anything else starts the Android host and feeds each typed line to Execute until quit or end
	/// of input. Execute splits the line into its first word and the remaining text, acts through
	/// AndroidHost, Devices or the main web view, then calls AndroidHost.Idle; an exception prints
	/// its inner message, if any, and the loop goes on.
	/// </summary>
	public static class Program
	{
		public const string Help = @"commands:
  js JSON                 the page calls Android.callC(JSON)
  page METHOD [ARG...]    the page calls another Android method (getKioskMessage, getIPAddress, readFields, flushFields)
  key back|menu|home|enter  a key press on the current activity
  click IDNAME            a click on the view with that id (e.g. BtnTakePicture, closeButton)
  navigate URL            the current web view navigates (a link or a redirect)
  nfc TAGID               an NFC-V tag with that hex id is tapped
  usb attach minime | usb attach camera FOLDER | usb detach minime|camera
  tag EPC | tag remove EPC  a tag is put on (or taken off) the MiniMe USB reader
  result ok TEXT | result cancel   the outside app (e.g. the barcode scanner) answers
  tap TEXT                a tap on the Forms label with that text
  screen                  prints the current screen
  quit";

		public static int Main(string[] args)
		{
			switch (args.Length > 0 ? args[0] : "app") {
			case "backend": Backend.Run(args); return 0;
			case "reader": ReaderService.Run(args); return 0;
			case "minime-service": MiniMeService.Run(args); return 0;
			}
			Console.WriteLine(Help);
			AndroidHost.Start();
			string line;
			while ((line = Console.ReadLine()) != null) {
				line = line.Trim();
				if (line == "quit")
					break;
				if (line == "")
					continue;
				try {
					Execute(line);
				} catch (Exception e) {
					AndroidHost.Print("error: " + (e.InnerException ?? e).Message);
				}
			}
			Environment.Exit(0);
			return 0;
		}

		static WebView CurrentWebView()
		{
			return AndroidHost.AllViews(AndroidHost.CurrentActivity).OfType<WebView>().FirstOrDefault();
		}

		static WebView MainWebView()
		{
			return Fish.MainClass.web_view.web_view;
		}

		// Runs one typed line; tests call it as the person would type it.
		public static void Execute(string line)
		{
			string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			string rest = line.Substring(words[0].Length).Trim();
			switch (words[0]) {
			case "js":
				MainWebView().CallInterface("Android", "callC", rest);
				break;
			case "page":
				AndroidHost.Print("returns: " + MainWebView().CallInterface("Android", words[1], words.Skip(2).ToArray()));
				break;
			case "key":
				Keycode code = (Keycode)Enum.Parse(typeof(Keycode), words[1], true);
				AndroidHost.Print("key " + code + ": handled=" + AndroidHost.Key(code));
				break;
			case "click":
				int id = Convert.ToInt32(AndroidHost.AppAssembly.GetType("Fish.Resource+Id").GetField(words[1]).GetValue(null));
				AndroidHost.Invoke(() => AndroidHost.CurrentActivity.FindViewById(id).PerformClick());
				break;
			case "navigate":
				AndroidHost.Invoke(() => CurrentWebView().Navigate(rest));
				break;
			case "nfc":
				Devices.TapNfc(words[1]);
				break;
			case "usb":
				Devices.Usb(words[1], words[2], words.Length > 3 ? words[3] : null);
				break;
			case "tag":
				if (words[1] == "remove")
					Devices.RemoveTag(words[2]);
				else
					Devices.PutTag(words[1]);
				break;
			case "result":
				Intent data = new Intent();
				if (words[1] == "ok")
					data.PutExtra("SCAN_RESULT", rest.Substring(2).Trim());
				if (!AndroidHost.AnswerOutside(words[1] == "ok" ? Result.Ok : Result.Canceled, data))
					AndroidHost.Print("no outside app is waiting for a result");
				break;
			case "tap":
				Devices.TapLabel(rest);
				break;
			case "screen":
				AndroidHost.Invoke(() => Screen());
				break;
			default:
				AndroidHost.Print("unknown command: " + words[0]);
				break;
			}
			AndroidHost.Idle();
		}

		static void Screen()
		{
			Activity act = AndroidHost.CurrentActivity;
			AndroidHost.Print("screen: " + act.GetType().Name);
			string forms = Devices.DescribeForms(act);
			if (forms != null)
				AndroidHost.Print(forms);
			foreach (View v in AndroidHost.AllViews(act)) {
				string name = v.Id != 0 ? LayoutInflater.ResourceName("Id", v.Id) : null;
				string text = v is Android.Widget.TextView ? " \"" + ((Android.Widget.TextView)v).Text + "\"" : "";
				string url = v is WebView ? " " + ((WebView)v).Url : "";
				AndroidHost.Print("  " + v.GetType().Name + (name != null ? " #" + name : "") + text + url + (v.Visibility != ViewStates.Visible ? " (" + v.Visibility + ")" : ""));
			}
		}
	}
}

using System.Collections.Generic;
using System.Threading;
using Android.App;
using Host;
using NativeUI;
using Xamarin.Forms;
using Xunit;

namespace Fish.Tests
{
	// Jobs 23-25: the native UI opened by MainClass, its pages, and MyButton's renderer.
	[Collection("TapTower")]
	public class NativeUITests : System.IDisposable
	{
		public NativeUITests() { App.Start(); }

		public void Dispose()
		{
			KioskReader.nativeUI = false;
			ButtonCodePage.showNumpad = true;
			if (AndroidHost.CurrentActivity is NativeUIActivity)
				App.Run("key back");
			Assert.True(AndroidHost.WaitFor(() => AndroidHost.CurrentActivity is MainClass));
			if (KioskReader.lowLevelInit)
				Rfid.Js("rfidSocketCommand", "RFID STOP");
			TapTower.Quiet();
		}

		// From the page: native-UI mode and the page kind, then the activity is recreated.
		static ButtonCodePage Open(bool numpad)
		{
			Rfid.Js("KioskReader.nativeUI", "true");
			Rfid.Js("ButtonCodePage.showNumpad", numpad.ToString());
			ButtonCodePage old = ButtonCodePage.Instance;
			Rfid.Js("startWebView");
			NativeUIActivity ui = null;
			Assert.True(AndroidHost.WaitFor(() => (ui = AndroidHost.CurrentActivity as NativeUIActivity) != null && ui.CurrentPage != null && ui.CurrentPage != old));
			return (ButtonCodePage)ui.CurrentPage;
		}

		static Color Background(ButtonCodePage page)
		{
			return AndroidHost.Invoke(() => page.layout.BackgroundColor);
		}

		// The tag-read page is blue until the reader's init ends (lowLevelInit: black), then lists
		// the reader's tags newest first; the page's colours: green, red, anything else black.
		[Fact]
		public void TagReadPageListsReaderTagsNewestFirst()
		{
			const string first = "E0040150DEAD0001", second = "E0040150BEEF0002";
			int from = AndroidHost.OutputCount;
			FSUtil.zoneManagement = true; // hurries the init ACKs
			ButtonCodePage page = Open(false);
			Assert.Equal(Color.Blue, Background(page));
			Assert.NotNull(AndroidHost.WaitForOutput(from, "page: lowLevelInit();", 60000));
			Assert.True(AndroidHost.WaitFor(() => Background(page) == Color.Black));
			FSUtil.zoneManagement = false;
			ReaderService.PutTag(first, false);
			Assert.True(AndroidHost.WaitFor(() => (page.tagReads.Text ?? "").StartsWith(first + "\n")));
			ReaderService.PutTag(second, false);
			Assert.True(AndroidHost.WaitFor(() => (page.tagReads.Text ?? "").StartsWith(second + "\n")));
			Assert.Contains("\n" + first + "\n", page.tagReads.Text);
			foreach (var c in new[] { new { name = "green", color = Color.Green }, new { name = "red", color = Color.Red }, new { name = "Green", color = Color.Black } }) {
				Rfid.Js("NativeUIWrapper.changeBackgroundColor", c.name);
				Assert.Equal(c.color, Background(page));
			}
		}

		// Digits append to the label, "<-" takes the last one off and does nothing on an empty
		// label; the reader's calls are ignored on the numpad.
		[Fact]
		public void NumpadAppendsDigitsAndBackspaceRemovesTheLast()
		{
			ButtonCodePage page = Open(true);
			foreach (string key in new[] { "1", "2", "3", "<-" })
				App.Run("tap " + key);
			Assert.Equal("12", page.label.Text);
			foreach (string key in new[] { "<-", "<-", "<-" })
				App.Run("tap " + key);
			Assert.Equal("", page.label.Text);
			Rfid.Js("NativeUIWrapper.changeBackgroundColor", "green");
			Rfid.Js("NativeUIWrapper.displayTagRead", "E0040150DEAD0003");
			Assert.Equal(Color.Default, Background(page));
			Assert.Null(page.tagReads);
		}

		// A click on the native button runs the Command, then Clicked, then shows the element's
		// (changed) text.
		[Fact]
		public void MyButtonClickRunsCommandThenClickedThenShowsTheText()
		{
			List<string> order = new List<string>();
			Xamarin.Forms.Platform.Android.ButtonRenderer renderer = AndroidHost.Invoke(() => {
				MyButton button = new MyButton { Text = "Go", Command = new Command(() => order.Add("command")) };
				button.Clicked += (s, e) => { order.Add("clicked"); button.Text = "Done"; };
				return Xamarin.Forms.Platform.Android.Platform.CreateRendererWithContext(button, MainClass.Instance);
			});
			Assert.IsType<MyButtonRenderer>(renderer);
			Assert.Equal("Go", renderer.Control.Text);
			AndroidHost.Invoke(() => renderer.Control.PerformClick());
			Assert.Equal(new[] { "command", "clicked" }, order);
			Assert.Equal("Done", renderer.Control.Text);
		}
	}
}

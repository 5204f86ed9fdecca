/*
 * Starts the app and then checks the static state it leaves: the MainClass instance, the init
 * flag, the loaded file list and the bootstrap page in the web view.
 */
using Android.App;
using Xunit;

namespace Fish.Tests
{
	public class StartTests
	{
		[Fact]
		public void HostStartsMainClassWhichLoadsTheBootstrapPage()
		{
			App.Start();
			Assert.IsType<MainClass>(MainClass.Instance);
			Assert.True(MainClass.initcomplete);
			Assert.NotNull(FSUtil.files);
			Assert.Equal("file:///android_asset/common/bootstrap.html", MainClass.web_view.web_view.Url);
		}
	}
}

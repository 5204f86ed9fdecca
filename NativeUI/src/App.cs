using Xamarin.Forms;

namespace NativeUI
{
    public class App : Application
    {
        /// <summary>
        /// Which mode the page shows is fixed by ButtonCodePage.showNumpad at the moment this runs.
        /// </summary>
        public App()
        {
            // The root page of your application

			MainPage = new ButtonCodePage ();
        }
        protected override void OnStart()
        {
            // Handle when your app starts
        }
        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }
        protected override void OnResume()
        {
            // Handle when your app resumes
        }
    }
}

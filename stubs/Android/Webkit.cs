// Stand-in for Android.Webkit. The web view prints what the page receives: a `javascript:` load
// as "page: <script>", any other load as "load: <url>"; a load then reports to the client, with
// OnReceivedError for a missing file:// target and OnPageFinished otherwise. The page's calls into
// the JavaScript interfaces come from the host through CallInterface.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Views;

namespace Android.Webkit
{
	public enum ClientError { Unknown = -1, HostLookup = -2, Connect = -6, FileNotFound = -14, File = -13 }

	public class WebSettings : Java.Lang.Object
	{
		public enum ZoomDensity { Far, Medium, Close }
		public bool JavaScriptEnabled { get; set; }
		public bool SaveFormData { get; set; }
		public bool SavePassword { get; set; }
		public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
		public bool AllowFileAccess { get; set; }
		public ZoomDensity DefaultZoom { get; set; }
		public void SetSupportZoom(bool support) { }
		public void SetAppCacheEnabled(bool enabled) { }
		public void SetAppCacheMaxSize(long size) { }
	}

	public class WebViewClient : Java.Lang.Object
	{
		public virtual bool ShouldOverrideUrlLoading(WebView view, string url) { return false; }
		public virtual void OnPageFinished(WebView view, string url) { }
		public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl) { }
	}

	public class WebChromeClient : Java.Lang.Object
	{
	}

	public class CookieManager : Java.Lang.Object
	{
		public static readonly CookieManager Instance = new CookieManager();
		/// <summary>
		/// Android removes every cookie here; this one does nothing.
		/// </summary>
		public void RemoveAllCookie() { }
	}

	public class WebView : ViewGroup
	{
		readonly Dictionary<string, object> interfaces = new Dictionary<string, object>();
		readonly List<string> history = new List<string>();
		WebViewClient client;

		public WebView(Context context) : base(context) { Settings = new WebSettings(); }

		public WebSettings Settings { get; private set; }
		public string Url { get; private set; }
		public bool Destroyed { get; private set; }

		public void SetWebViewClient(WebViewClient c) { client = c; }
		public void SetWebChromeClient(WebChromeClient c) { }
		public void AddJavascriptInterface(Java.Lang.Object obj, string name) { lock (interfaces) interfaces[name] = obj; }
		public void RemoveJavascriptInterface(string name) { lock (interfaces) interfaces.Remove(name); }
		public void ClearHistory() { history.Clear(); }
		public void ClearCache(bool includeDiskFiles) { }
		public new void Destroy() { Destroyed = true; }
		public bool CanGoBack() { return history.Count > 1; }

		public void LoadUrl(string url)
		{
			if (url.StartsWith("javascript:")) {
				AndroidHost.Print("page: " + url.Substring("javascript:".Length));
				return;
			}
			history.Add(url);
			Load(url);
		}

		void Load(string url)
		{
			Url = url;
			AndroidHost.Print("load: " + url);
			AndroidHost.Post(() => {
				if (client == null)
					return;
				if (url.StartsWith("file://") && !File.Exists(LocalPath(url)))
					client.OnReceivedError(this, ClientError.FileNotFound, "net::ERR_FILE_NOT_FOUND", url);
				else
					client.OnPageFinished(this, url);
			});
		}

		static string LocalPath(string url)
		{
			string path = new Uri(url).LocalPath;
			const string assets = "/android_asset/";
			return path.StartsWith(assets) ? Path.Combine(AndroidHost.AppDir, "Assets", path.Substring(assets.Length)) : path;
		}

		/// <summary>
		/// Android loads the data as a page and reports OnPageFinished to the client; this one only
		/// prints it, leaving Url, history and the client untouched.
		/// </summary>
		public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
		{
			AndroidHost.Print("load data: " + data);
		}

		public void GoBack()
		{
			if (history.Count < 2)
				return;
			history.RemoveAt(history.Count - 1);
			Load(history.Last());
		}

		// A navigation inside the page (a link or a redirect): the client may take it over.
		public void Navigate(string url)
		{
			if (client == null || !client.ShouldOverrideUrlLoading(this, url))
				LoadUrl(url);
		}

		// The page calls a method of a JavaScript interface with text arguments.
		public object CallInterface(string name, string method, params string[] args)
		{
			object target;
			lock (interfaces) {
				if (!interfaces.TryGetValue(name, out target))
					throw new InvalidOperationException("no JavaScript interface " + name);
			}
			MethodInfo m = target.GetType().GetMethods().First(x => x.Name == method && x.GetParameters().Length == args.Length
				&& x.GetCustomAttributes(typeof(Java.Interop.ExportAttribute), false).Length > 0);
			return m.Invoke(target, args.Cast<object>().ToArray());
		}
	}
}

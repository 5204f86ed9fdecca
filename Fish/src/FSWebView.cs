/*
 * Wraps an Android WebView set to keep no form data, passwords, cache or cookies, and gives the
 * page a JSInterface bridge named "Android". Page loads, HTML strings and scripts go through
 * changePage. Scripts can instead be queued under FSUtil.kiosklock, and the page pulls them as one
 * string through getKioskMessage. When the page calls callC, its text is stored in latestCall and
 * the single registered callback runs; that callback reads the text back through getLatestCall.
 */
using System;
using System.Collections;
using Android.App;
using Android.Content;
using Android.Webkit;
using Java.Interop;

namespace Fish
{
	//----------------------------------------------------------------------
	// wrapper around an embedded WebView used to show
	// web pages inside the app

	public class FSWebView {
		public  WebView web_view;
        public static string latestCall;

        public bool enableJS;

        /// <summary>
        /// parent must be an Activity, since it is cast to Activity for the client and to Context
        /// for the bridge. With js false, scripts still run but the page gets no bridge and
        /// changePage does nothing.
        /// </summary>
        public FSWebView (object parent, WebView view, bool js=true) {
            enableJS = js;
			web_view = view;
			web_view.Settings.JavaScriptEnabled = true;
            web_view.Settings.SaveFormData = false;
            web_view.Settings.JavaScriptCanOpenWindowsAutomatically = true;
                web_view.Settings.SaveFormData = false;
            web_view.Settings.SetSupportZoom(false);
            web_view.Settings.SavePassword = false;
            web_view.Settings.SetAppCacheEnabled(false);
            web_view.Settings.SetAppCacheMaxSize(1);
            web_view.Settings.AllowFileAccess = true;
            web_view.ClearHistory();
            web_view.ClearCache(true);
            CookieManager cookieManager = CookieManager.Instance;
            cookieManager.RemoveAllCookie();
			web_view.Settings.DefaultZoom = WebSettings.ZoomDensity.Medium;
			web_view.SetWebViewClient (new CustomWebViewClient ( (Activity)parent));
			web_view.SetWebChromeClient (new WebChromeClient ());
			FSUtil.FSLog("FSWebView js:",js.ToString ());
            if (js)
                web_view.AddJavascriptInterface(new JSInterface ((Context)parent), "Android");
		}

		/// <summary>
		/// Must come last: web_view is null afterwards, so changePage or LoadUrl would then throw a
		/// NullReferenceException.
		/// </summary>
		public void Destroy() {
            if (enableJS)
                web_view.RemoveJavascriptInterface("Android");
            
            web_view.RemoveAllViews ();
			web_view.Destroy ();
			web_view = null;
		}
		
		//----------------------------------------------------------------------
		//	interface to display different content in this embedded browser
		//	"url" = url
		//	"str" = html string
		//	"js"  = javascript
	
		public static System.Action _callback = null;
		public static string _callbackReadFields = "";
		public static string _callbackFlushFields = "";



		public void changePage(String type, String data) {
            if (!enableJS) {
                FSUtil.FSLog("FSWebView", "changePage called when JS disabled");
                return;
            }
			// Calls whose text mentions integrationStatus, refresh or lowLevelInit are not logged,
			// nor is anything when useLogHTML or files.Callout is set.
			if (!FSUtil.useLogHTML && !FSUtil.files.Callout && !data.Contains ("integrationStatus") && !data.Contains ("refresh") && !data.Contains ("lowLevelInit"))
				FSUtil.FSLog("debug","changePage called: " + data);

			// The three type checks are separate, so an unknown type loads nothing.
			if (type == "url")
			{
				web_view.LoadUrl(data);
			}
			if (type == "str")
			{
				web_view.LoadDataWithBaseURL("/", data, "text/html", "UTF-8", "");
			}
			if (type == "js")
			{
				web_view.LoadUrl("javascript:" + data);
			}
		}

		public static Queue kioskMessageCollection = new Queue();
		
		
		public void queueJsCall(string jscall) {
            lock (FSUtil.kiosklock) { 
                // "-n-" ends each script so the page can split a batch; "a()" then "b()" come out
                // as "a()-n-b()-n-".
                kioskMessageCollection.Enqueue(jscall + "-n-");
            }
		}
        public void LoadUrl(string url)
        {
            web_view.LoadUrl(url);
        }

        public void addCallback(System.Action callback)
        {
            _callback = callback;
        }
        
        public string getLatestCall() {
            return latestCall;
        }

	}

    class JSInterface : Java.Lang.Object
    {
        private Context context;


        public JSInterface(Context context)
        {
            this.context = context;
        }

        /// <summary>
        /// Does nothing until addCallback has run. latestCall keeps only the newest text.
        /// </summary>
        [Export]
        public void callC(String str)
        {
            if (FSWebView._callback == null)
                return;
            FSWebView.latestCall = str;
            FSWebView._callback();
        }
        [Export]
        public String getKioskMessage() {
            string retval = "";
            lock (FSUtil.kiosklock) { 
                // Only the count taken here is drained, all under the lock; the result is "" when
                // nothing is queued.
                int count = FSWebView.kioskMessageCollection.Count;
                if (count > 0) {
                    for (int i=0;i<count;i++) {
                        retval += (string)FSWebView.kioskMessageCollection.Dequeue();
                    }
                    FSWebView.kioskMessageCollection.Clear();
                }
            }
            return retval;
        }
        [Export]
        public string getIPAddress() {
            return FSRemote.cachedIpAddress;
        }
        [Export]
        public string readFields() {
            String retval = "";
            // Hands the page a script naming the check-in outcome, taken from
            // FSRemote.checkinsuccess.
            if (FSRemote.checkinsuccess) {
                retval = "checkinSuccess();";
            } else {
                retval = "checkinFail();";
            }
            return retval;
        }
        [Export]
        public String flushFields() {
            String retval = FSWebView._callbackFlushFields;
            // Each pending text is returned once; later calls get "" until it is set again.
            FSWebView._callbackFlushFields = "";
            return retval;
        }

    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Webkit;
using Android.Nfc;
using Android.Nfc.Tech;
using Java.Interop;

namespace Fish
{
	[Activity(Label = "FragmentActivity")]
	public class FacebookView : Activity
	{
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
				finish ();
			}
		}
	}
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public class Resource {
		
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public Resource() {
		}
		
		public static void UpdateIdValues() {
			global::ZXing.Mobile.Resource.Drawable.cancel = global::Fish.Resource.Drawable.cancel;
			global::ZXing.Mobile.Resource.Id.closeBtn = global::Fish.Resource.Id.closeBtn;
			global::ZXing.Mobile.Resource.Id.contentFrame = global::Fish.Resource.Id.contentFrame;
			global::ZXing.Mobile.Resource.Id.frameLayout1 = global::Fish.Resource.Id.frameLayout1;
			global::ZXing.Mobile.Resource.Id.overlayImage = global::Fish.Resource.Id.overlayImage;
			global::ZXing.Mobile.Resource.Layout.zcontrol = global::Fish.Resource.Layout.zcontrol;
			global::ZXing.Mobile.Resource.Layout.zxingscanneractivitylayout = global::Fish.Resource.Layout.zxingscanneractivitylayout;
			global::ZXing.Mobile.Resource.Layout.zxingscannerfragmentlayout = global::Fish.Resource.Layout.zxingscannerfragmentlayout;
			global::NativeUI.Resource.String.library_name = global::Fish.Resource.String.library_name;
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public class Attribute {
			
			static Attribute() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public class Color {
			
			// aapt resource value: 0x7f050000
			public const int black = 2131099648;
			
			static Color() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Color() {
			}
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public class Drawable {
			
			// aapt resource value: 0x7f020000
			public const int buttonBlue = 2130837504;
			
			// aapt resource value: 0x7f020001
			public const int cancel = 2130837505;
			
			// aapt resource value: 0x7f020002
			public const int icon = 2130837506;
			
			// aapt resource value: 0x7f020003
			public const int round_button_background = 2130837507;
			
			// aapt resource value: 0x7f020004
			public const int zoom_in = 2130837508;
			
			// aapt resource value: 0x7f020005
			public const int zoom_out = 2130837509;
			
			static Drawable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable() {
			}
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public class Id {
			
			// aapt resource value: 0x7f080013
			public const int buttonFragment = 2131230739;
			
			// aapt resource value: 0x7f080012
			public const int buttonScanCustomView = 2131230738;
			
			// aapt resource value: 0x7f080011
			public const int buttonScanDefaultView = 2131230737;
			
			// aapt resource value: 0x7f080017
			public const int buttonZxingFlash = 2131230743;
			
			// aapt resource value: 0x7f080010
			public const int closeBtn = 2131230736;
			
			// aapt resource value: 0x7f080006
			public const int closeButton = 2131230726;
			
			// aapt resource value: 0x7f080018
			public const int contentFrame = 2131230744;
			
			// aapt resource value: 0x7f08000f
			public const int surfaceView = 2131230735;
			
			// aapt resource value: 0x7f080008
			public const int fragment_container = 2131230728;
			
			// aapt resource value: 0x7f080001
			public const int frameLayout1 = 2131230721;
			
			// aapt resource value: 0x7f08000c
			public const int layout = 2131230732;
			
			// aapt resource value: 0x7f080014
			public const int linearLayout1 = 2131230740;
			
			// aapt resource value: 0x7f080015
			public const int linearLayout2 = 2131230741;
			
			// aapt resource value: 0x7f08000a
			public const int mainLayout = 2131230730;
			
			// aapt resource value: 0x7f080000
			public const int overlayImage = 2131230720;
			
			// aapt resource value: 0x7f080019
			public const int overlayImg = 2131230745;
			
			// aapt resource value: 0x7f08000d
			public const int preview = 2131230733;
			
			// aapt resource value: 0x7f08000e
			public const int relativeLayout1 = 2131230734;
			
			// aapt resource value: 0x7f080004
			public const int BtnTakePicture = 2131230724;
			
			// aapt resource value: 0x7f080007
			public const int textView1 = 2131230727;
			
			// aapt resource value: 0x7f080009
			public const int textView2 = 2131230729;
			
			// aapt resource value: 0x7f080016
			public const int textView3 = 2131230742;
			
			// aapt resource value: 0x7f08000b
			public const int webView1 = 2131230731;
			
			// aapt resource value: 0x7f080005
			public const int webview2 = 2131230725;
			
			// aapt resource value: 0x7f080002
			public const int zoomIn = 2131230722;
			
			// aapt resource value: 0x7f080003
			public const int zoomOut = 2131230723;
			
			static Id() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Id() {
			}
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public class Layout {
			
			// aapt resource value: 0x7f030000
			public const int buttons = 2130903040;
			
			// aapt resource value: 0x7f030001
			public const int FacebookView = 2130903041;
			
			// aapt resource value: 0x7f030002
			public const int FragmentActivity = 2130903042;
			
			// aapt resource value: 0x7f030003
			public const int Main = 2130903043;
			
			// aapt resource value: 0x7f030004
			public const int NativeCamera = 2130903044;
			
			// aapt resource value: 0x7f030005
			public const int VideoRecorder = 2130903045;
			
			// aapt resource value: 0x7f030006
			public const int zcontrol = 2130903046;
			
			// aapt resource value: 0x7f030007
			public const int zxing = 2130903047;
			
			// aapt resource value: 0x7f030008
			public const int ZxingOverlay = 2130903048;
			
			// aapt resource value: 0x7f030009
			public const int zxingscanneractivitylayout = 2130903049;
			
			// aapt resource value: 0x7f03000a
			public const int zxingscannerfragmentlayout = 2130903050;
			
			static Layout() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout() {
			}
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public class String {
			
			// aapt resource value: 0x7f040001
			public const int app_name = 2131034113;
			
			// aapt resource value: 0x7f040000
			public const int library_name = 2131034112;
			
			static String() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private String() {
			}
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public class Style {
			
			// aapt resource value: 0x7f060000
			public const int FacebookTheme = 2131165184;
			
			// aapt resource value: 0x7f060001
			public const int Theme_Transparent = 2131165185;
			
			// aapt resource value: 0x7f060002
			public const int TransparentNew = 2131165186;
			
			static Style() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public class Xml {
			
			// aapt resource value: 0x7f070000
			public const int device_filter = 2130968576;
			
			// aapt resource value: 0x7f070001
			public const int tech = 2130968577;
			
			static Xml() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml() {
			}
		}
	}

	//----------------------------------------------------------------------
	// wrapper around an embedded WebView used to show
	// web pages inside the app

	public class FSWebView {
		public  WebView web_view;
        public static string latestCall;

        public bool enableJS;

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
			if (!FSUtil.useLogHTML && !FSUtil.files.Callout && !data.Contains ("integrationStatus") && !data.Contains ("refresh") && !data.Contains ("lowLevelInit"))
				FSUtil.FSLog("debug","changePage called: " + data);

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
            FSWebView._callbackFlushFields = "";
            return retval;
        }

    }




	[Activity(Label = "FragmentActivity")]
	public class NFCUtil : Activity
	{
        public static string tagContent="";

        public static string writeTagError = "";
        public static string readTagError = "";
        public static string authError = "";
		public static Tag tag;
        public static string tagType;

        public static bool useB = true;

        public static NfcV mClassic;

        public static string tagId;
        public static int numBlocks;
        public static int numSectors;
        
        const int MESSAGE_SENT = 1;

		public NFCUtil()
		{

		}
		


		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

		protected override void OnResume()
		{
			if (NfcAdapter.ActionTechDiscovered == Intent.Action || NfcAdapter.ActionNdefDiscovered == Intent.Action ||
				NfcAdapter.ActionTagDiscovered == Intent.Action) {
                createTag(Intent);
                getID(Intent);
            }

            base.OnResume();
		}

		void createTag(Android.Content.Intent intent )
		{
			// A tap whose tag or id cannot be read leaves no id, not the last tag's.
			tagId = "";
			try {
				tag = (Tag)intent.GetParcelableExtra(NfcAdapter.ExtraTag);
				if (tag != null)
				{
                    useB = true;
                    byte[] idBytes = intent.GetByteArrayExtra(
     NfcAdapter.ExtraId);
                    tagId = toHexString(idBytes);
                    if (tagId.Length == 16) {
                        string typeInd = tagId.Substring(12, 2);
                        if (typeInd == "04")
                            tagType = "icode";
                        else tagType = "tagit";
                        FSUtil.FSLog("tag", tagType);
                    }
                
                    mClassic = NfcV.Get(tag);
				}
			} catch (System.Exception e) {
				FSUtil.FSLog("tag", "createTag error: " + e.ToString());
			}
		}

		

		//----------------------------------------------------------------
		//	
		//
		//	onNewIntent
		//
		//----------------------------------------------------------------
		
		
		protected override void OnNewIntent(Android.Content.Intent intent) {
			Finish ();
		}
		
		
		private void ProcessIntent(Android.Content.Intent intent) {
			Finish ();
		}

		void getID(Intent intent) {
			FSUtil.FSLog("tag", "getID");
			// The NDEF text the tap carries, for rfidRead to hand on when rfidUseNdef is on.
			MainClass.rfidLastNdefRead = readTag();

			if (tagId != "")
				MainClass.rfidRead(this, tagId, intent);
		}
		
		
		//----------------------------------------------------------------
		//	
		//
		//	ReadTag
		//
		//----------------------------------------------------------------
		public string readTag() {
			string retval = "";
			try {
                FSUtil.FSLog("tag", "ReadTag");
			IParcelable[] rawMsgs = Intent.GetParcelableArrayExtra(
				NfcAdapter.ExtraNdefMessages);
                FSUtil.FSLog("tag", "after GetParcelable");
			// only one message sent during the beam
			NdefMessage msg = (NdefMessage)rawMsgs[0];
                FSUtil.FSLog("tag", "after GetParcelable2");
			// record 0 contains the MIME type, record 1 is the AAR, if present

                NdefRecord fullRecord = msg.GetRecords()[0];
                FSUtil.FSLog("tag", "after GetRecprds");
                byte[] payload = fullRecord.GetPayload();
                // createRecord writes the text as UTF-8, so the payload is read as it is.
                byte[] inUTF8 = payload;
                FSUtil.FSLog("tag", "after iso");
                char[] str = System.Text.Encoding.UTF8.GetChars(inUTF8, 0, inUTF8.Length);
                char[] str2 = new char[str.Length - 3];
                System.Array.Copy(str, 3, str2, 0, str.Length - 3);
                retval = new string (str2);
                tagContent =retval ;
                
			FSUtil.FSLog("tag", "afterTagContent: " + tagContent);
			} catch (System.Exception e) {
                readTagError = e.ToString();
                FSUtil.FSLog("tag", "read error: " + readTagError);
                return "";
            }
			return retval;
		}

        //----------------------------------------------------------------
        //	
        //
        //	WriteTag
        //
        //----------------------------------------------------------------
        public bool writeTag(string data, Intent _intent)
        {
			FSUtil.FSLog("tag", "writing");
			bool bRetVal = false;
			NdefRecord[] records = { createRecord(data) };
			NdefMessage message = new NdefMessage(records);
			Ndef ndef = null;
			try
			{
				Tag _tag = (Tag)_intent.GetParcelableExtra(NfcAdapter.ExtraTag);
				ndef = Ndef.Get(_tag);
				ndef.Connect();
                FSUtil.FSLog("tag", "writing isWritable: " + ndef.IsWritable.ToString ());
				ndef.WriteNdefMessage(message);
				bRetVal = true;
			} catch (System.Exception e)
			{
                FSUtil.FSLog("error",e.ToString ());
				bRetVal = false;
				writeTagError = e.ToString();
			}
			try
			{
				if (ndef != null)
					ndef.Close();
			}
			catch { }
			return bRetVal;
        }

        public bool tryAuth(int pos, bool useB)
        {
            bool retval = false;
            try
            {
            }
            catch
            {
            }
            return retval;

        }
       
        public void readAllBlocks()
        {
            try
            {

                for (int pos = 0; pos < numBlocks; pos++)
                {
                }
            }
            catch { }

        }
        public System.Collections.Specialized.StringCollection readBlocks(System.Collections.Specialized.StringCollection blocks) {
            StringCollection retval = new StringCollection();
            int cnt;
            string data;
            bool authFail = false;
            try
            {
                foreach (string block in blocks) {
                    data = "";
                    int pos = int.Parse(block);
                    cnt = 0;
                    bool success = false;
                    while ( (++cnt < 2) && (!authFail)) {
                        data = readBlock(pos);
                        if (data.Length > 0) {
                            success = true;
                            break;
                        }
                    }
                    if (!success)
                        authFail = true;
                    data = block + "=" + data;
                    retval.Add(data);
                }
            }
            catch
            {
            }

            return retval;

        }

		public string readBlock(int pos)
        {
            string retval = "";
            try
            {
                mClassic.Connect();

                byte[] cmd;
                // command
                cmd = new byte[] { 0x40, 0x20, (byte)pos };
                byte[] result = null;
                try
                {
                    result = mClassic.Transceive(cmd);
                    if (result.Length == 6)
                    {      // for read block

                        for (int i = 2; i < result.Length; i++)
                        { // the result is 6 bytes long
                            retval += result[i].ToString("x2");    //Convert to Hex.  
                        }
                    }
                }
                catch
                {
                }
            }
            catch {}
              try
            {
                mClassic.Close();

            }
            catch { }
            return retval;
        }

        public string  stayQuiet(string id) {
            string retval = "";
            try
            {
                mClassic.Connect();

                byte[] cmd;
                // command: stay quiet is sent addressed (flag 0x20), with the tag's id after it
                byte[] uid = StringToByteArray(id);
                cmd = new byte[2 + uid.Length];
                cmd[0] = 0x60;
                cmd[1] = 0x02;
                System.Array.Copy(uid, 0, cmd, 2, uid.Length);
                byte[] result = null;
                try
                {
                    result = mClassic.Transceive(cmd);
                    if (result.Length == 6)
                    {

                        for (int i = 2; i < result.Length; i++)
                        {
                            FSUtil.FSLog("response[" + i.ToString() + "]", result[i].ToString());
                            retval += result[i].ToString("x2");    //Convert to Hex.  
                        }
                    }
                }
                catch (System.Exception e)
                {
                    FSUtil.FSLog ("stayQuiet","exception: " + e.ToString());
                }
            }
            catch { }
            try
            {
                mClassic.Close();
            }
            catch { }
            return retval;
        }


        public bool writeBlocks(StringCollection blocks)
        {
            bool bSuccess = false;
            double tStart = System.DateTime.Now.TimeOfDay.TotalMilliseconds;
            foreach (string block in blocks) {
                string[] items = block.Split('=');
                int pos = int.Parse(items[0]);
                string data = items[1];
                FSUtil.FSLog("write addr..",pos.ToString ());
                FSUtil.FSLog("write data..", data);
                bSuccess = writeBlock(pos, data);
                if (!bSuccess)
                {
                    FSUtil.FSLog("writeBlocks", "write fail - try again");
                    bSuccess = writeBlock(pos, data);
                    
                }
                if (bSuccess) {
                    string readBack = readBlock(pos).ToUpper();
                    if (readBack != data)
                    {
                        bSuccess = false;
                    }
                    else bSuccess = true;
                }
                    if (!bSuccess)
                    {
                        FSUtil.FSLog("writeBlocks","write failure");
                        break;
                    }
            }
            double tEnd = System.DateTime.Now.TimeOfDay.TotalMilliseconds - tStart;
            FSUtil.FSLog("writeBlocks", "complete: " + tEnd.ToString());
            return bSuccess;
        }
        
        public byte[] StringToByteArray(String hex)
        {
          if (hex.Length % 2 == 1)
             throw new System.Exception("The binary key cannot have an odd number of digits");

          byte[] arr = new byte[hex.Length >> 1];

          for (int i = 0; i < hex.Length >> 1; ++i)
          {
            arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
          }

          return arr;
        }

        public int GetHexVal(char hex)
        {

            int val = (int)hex;
            return val - (val < 58 ? 48 : 55);
            // uppercase only
        }

        public bool writeBlock(int pos, string data)
        {
            byte[] cmd = null;
            byte[] param = null;
            param = StringToByteArray(data);
            byte cmd0;
            switch (tagType)
            {
                case "icode":
                    cmd0 = 0x01;
                    break;
                case "tagit":
                    cmd0 = 0x40;
                    break;
                default:
                    cmd0 = 0x40;
                    break;
            }
            cmd = new byte[] { cmd0, 0x21, (byte)pos, param[0], param[1],param[2],param[3] };
			bool success = false;

			try
			{
				mClassic.Connect();
				byte[] result = null;
				
				try
				{
					result = mClassic.Transceive(cmd);
				}
				catch {}
				success = true;
			}
			catch (System.Exception e)
			{
                FSUtil.FSLog("writeBlock error", e.ToString());
			}
            try
            {
                mClassic.Close();
            }
            catch { }
            FSUtil.FSLog("Write Block #" + pos.ToString(), success.ToString());
			return success;
        }

     
		//----------------------------------------------------------------
		//	
		//
		//	Assorted utilities
		//
		//----------------------------------------------------------------
		
		public byte[] getDefaultKey()
		{
			IList<byte> key = MifareClassic.KeyDefault;
			byte[] keyBytes = new byte[key.Count];
			for (int i=0; i<key.Count; i++)
				keyBytes[i] = key[i];
			return keyBytes;
		}
		
		public string toHexString(byte[] bytes)
		{
			char[] hexArray = {'0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'};
			
			char[] hexChars = new char[bytes.Length * 2];
			for ( int j = 0; j < bytes.Length; j++ ) {
				int v = bytes[j] & 0xFF;
				hexChars[j * 2] = hexArray[v / 16];
				hexChars[j * 2 + 1] = hexArray[v % 16];
			}
			return new string (hexChars);
		}

        public static NdefRecord createRecord(string text)
		{
			UTF8Encoding utf8 = new UTF8Encoding();
			string lang = "en";	
			
			byte[] textBytes = utf8.GetBytes (text);
			byte[] langBytes = utf8.GetBytes(lang);
			
			int textLength = textBytes.Length;
			int langLength = langBytes.Length;
			
			byte[] payload = new byte[1 + langLength + textLength];
			
			// set status byte (see NDEF spec for actual bits)
			payload[0] = (byte) langLength;
			
			
			// copy langbytes and textbytes into payload
			System.Array.Copy(langBytes, 0, payload, 1, langLength);
			System.Array.Copy(textBytes, 0, payload, 1 + langLength, textLength);
			
			NdefRecord record = new NdefRecord(NdefRecord.TnfWellKnown,utf8.GetBytes("T"), new byte[0],
			                                   payload);
			
			return record;
		}       
	}
}

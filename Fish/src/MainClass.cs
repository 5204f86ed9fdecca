/*
 * Hosts the app's single Android activity and a set of static entry points that other code calls
 * to drive the device. OnCreate sets up the window, which is either shrunk to an invisible 1x1
 * pane or made fullscreen, and then stores the activity in Instance. startWebView later wraps the
 * layout's WebView in an FSWebView on the UI thread. Native events reach the page as JavaScript
 * strings built here, passed through escapeJsString and sent with FSUtil.jsCall. These events are
 * tag reads, camera, video and barcode results, and pictures pulled from a USB camera. State is
 * shared through public static fields, so Instance must be set by OnCreate before any helper that
 * uses it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Webkit;
using ZXing.Mobile;
using System.Collections.Specialized;
using System.Timers;
using System.IO;
using Android.Telephony;
using Android.Hardware;
using System.Diagnostics;
using System.Net.Sockets;
using Android.Hardware.Usb;
using Android.Mtp;

namespace Fish
{
    /// <summary>
    /// The Home and Default categories let the system offer this activity as the home screen, as
    /// well as the launcher entry; orientation is fixed to portrait.
    /// </summary>
    [Activity(Label = "MainActivity", MainLauncher = true, ScreenOrientation = ScreenOrientation.Portrait), IntentFilter(new string[] { Intent.ActionMain }, Categories = new string[] { Intent.CategoryLauncher, Intent.CategoryHome, Intent.CategoryDefault })]
	public class MainClass: Activity
	{
		// Assigned in OnCreate; nearly every static helper below dereferences it, so calling them
		// before the activity is created throws a NullReferenceException.
		public static MainClass Instance = null;
		// Null until the UI-thread action queued by startWebView runs; startWebView treats a
		// non-null value as a request to tear down and relaunch the activity.
		public static FSWebView web_view = null;
		public static Intent monitorIntent = null;
		// Set in OnCreate from the device build name; it turns on FSRemote batching, forwards
		// block lists to KioskReader and enables the network reset branch.
		public static bool isTapTower = false;
		public static bool onIOS = false;
		public static bool queueJsCall = false;
		// Set at the end of OnCreate and never cleared here, so a second OnCreate in the same
		// process only logs "attempted restart" and then repeats the full setup.
		public static bool initcomplete = false;
		// Created by loadApk when the requested package name contains "minime"; setPower forwards
		// power levels to it when present.
		public static MiniMe internalMiniMe = null;

		public MainClass ()
		{
		}
		public static PowerManager pm;
		public static PowerManager.WakeLock w1;
		// The raw WebView from the layout; FSWebView wraps it, and ShowKeyboard and HideKeyboard
		// use it as the focus target and window-token source.
		public static WebView webViewView;


		public static void windowMode(){
		}

		public static void setupWebViewTextboxEvents2(bool b){
		}

		// rfidReader, rfidid and rfidIntent cache the arguments of the last processed tag read, so
		// rfidReadWrap can replay that read later.
		public static NFCUtil rfidReader = null;

		public static string rfidid = "";

		public static Intent rfidIntent = null;

		// True after a read finishes in hold mode, with the reader left open; reset to false when
		// a read is rejected.
		public static bool rfidHolding = false;

		// When set, a rejected tag read also cancels this camera activity, reporting pictureTaken
		// as false.
		public static NativeCamera cameraInstance = null;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Only logs a repeat creation; it does not skip any of the setup below.
            if (initcomplete)
            {
             FSUtil.FSLog("OnCreate", "attempted restart");
            }

            
            // activityShouldShow defaults to true. When it is false, the window is made 1x1 at the
            // origin with alpha 0, untouchable and not touch-modal, so touches fall through to
            // whatever lies behind it.
            if(!activityShouldShow)
            {
                FSUtil.FSLog("androidTheme","hiding...");
                Window.AddFlags(WindowManagerFlags.NotTouchable);
                Window.SetFlags(WindowManagerFlags.NotTouchable, WindowManagerFlags.NotTouchable);
                Window.SetFlags(WindowManagerFlags.NotTouchModal, WindowManagerFlags.NotTouchModal);
                WindowManagerLayoutParams wmlp = Window.Attributes;
                wmlp.X = 0;   //x position
                wmlp.Height = 1;
                wmlp.Width = 1;
                wmlp.Y = 0;   //y position
                wmlp.Alpha = 0.0F;
                Window.Attributes = wmlp;
                Window.ClearFlags(WindowManagerFlags.DimBehind);
                Window.ClearFlags(WindowManagerFlags.BlurBehind);

                // The integrate directory is created only in the hidden mode.
                Directory.CreateDirectory(@"/mnt/sdcard/Fish/integrate/");
            }
            else
            {
                // The theme must be applied before SetContentView inflates the layout, or it will
                // not affect the views.
                SetTheme(Android.Resource.Style.ThemeNoTitleBarFullscreen);
            }
            SetContentView(Resource.Layout.Main);

            string deviceName = Android.OS.Build.Device;
            FSUtil.FSLog("deviceName", deviceName);
            // Two specific build device names switch the app into tap-tower mode; every other
            // device keeps the default flags.
            if (deviceName == "omap3evm" || deviceName == "vrom37fishportal")
            {
                isTapTower = true;
                FSRemote.useBatch = true;
            }

            // Instance and FSUtil.Instance are set before FSUtil.init and before the WebView
            // lookup, so initialisation code can reach the activity.
            Instance = this;
            FSUtil.Instance = this;
            webViewView = FindViewById<WebView>(Resource.Id.webView1);

            FSUtil.FSLog("OnCreate", "performing init");
            FSUtil.init();

            FSUtil.FSLog("OnCreate", "device: " + deviceName);
            FSUtil.orientation = Resources.Configuration.Orientation;
            Window win = Window;


            // These flags let the activity appear over the lock screen, dismiss the keyguard and
            // wake the screen when it is shown.
            win.AddFlags(WindowManagerFlags.DismissKeyguard);
            win.AddFlags(WindowManagerFlags.ShowWhenLocked);
            win.AddFlags(WindowManagerFlags.TurnScreenOn);

       
            if (isTapTower)
            {
                FSUtil.FSLog("onCreate", "tapTower mode");
            }
            initcomplete = true;
            FSUtil.FSLog("OnCreate", "finished");

            // In native UI mode the KioskReader is started only when the numpad is not active.
            if (KioskReader.nativeUI)
            {
                NativeUI.NativeUIWrapper.startActivity(this);
                if (!NativeUI.NativeUIWrapper.isNumpadActive())
                {
                    KioskReader reader = KioskReader.GetInstance();
                    reader.start();
                }
            }
		}

		public static void loadURL(string url){

            string address = "";

            string customPage = FSUtil.getCustomPage(url);
            if(customPage != "")
            {
                address = "file:///android_asset/common/" + customPage + ".html";
            }
            else
            {
                if (url == "encoder")
                {
                    address = "file://"+FSUtil.files.DefaultRoot+"encoder.html";
                }
                else
                {
                    address = "file://"+FSUtil.files.DefaultRoot+"index.html";
                }
            }

            FSUtil.FSLog("loadURL",address);
            // The load is posted to the UI thread because WebView calls must run there; web_view
            // must be non-null by the time the posted action runs.
            MainClass.Instance.RunOnUiThread(() => web_view.LoadUrl(address));
            
        }


		public static void changePage(string type, string data){
			if(web_view != null)
				web_view.changePage (type, data);
		}

        public static void jsCall(string str)
        {
            FSUtil.jsCall(str);
        }

        // Records the current orientation, then opens FacebookView with request code
        // FSActivityRequestFacebook; OnActivityResult has no branch for that code.
        public static void startSocialView(string url)
        {
            FSUtil.orientation = Instance.Resources.Configuration.Orientation;
            Instance.StartActivityForResult(typeof(FacebookView), FSActivityRequestFacebook);
        }

        public static void stopSocialView()
        {
            FacebookView.stopSocialView();
        }

        public static void socialViewGoBack()
        {
            
			FacebookView.goBack ();
        }

		public static string blocksStr = "";
        
        // Stores the block list and passes it on to KioskReader in tap-tower mode, and to
        // MiniMeRemote only once loadApk has enabled it.
        public static void startRfid(string blocks)
        {
			blocksStr = blocks;
			if (isTapTower)
				KioskReader.blocks = blocks;
			if (minime != null && useMiniMe) {
				minime.startRfid (blocks);
			}
		}

		public static bool miniMeConnected = false;
		// Default power level, overwritten by setPower even when no internal MiniMe exists yet.
		public static int miniMePower = 5;
		public static bool pauseMiniMe = false;

		public static bool useUSBCamera = false;

		public static UsbDevice cameraDevice = null;

		public static bool rfidUseNdef = false;
		public static string rfidLastNdefRead = "";
		public static string rfidNextNdefWrite = "test me";


		// Request codes that OnActivityResult dispatches on; they must stay distinct from each
		// other.
		public static int FSActivityRequestFacebook = 6;
		public static int FSActivityRequestBarcode = 0;
		public static int FSActivityRequestCamera = 5;
		public static int FSActivityRequestVideo = 7;

		// GetLaunchIntentForPackage returns null for packages with no launchable activity, in
		// which case nothing starts; any exception is logged, not thrown.
		public static void launchActivity(string packageName)
		{
			PackageManager pm = Instance.PackageManager;
			try {
				Intent launchIntent = pm.GetLaunchIntentForPackage(packageName);
				if(launchIntent!=null)
				{
					launchIntent.AddCategory(Intent.CategoryLauncher);
					Instance.StartActivity(launchIntent);
				}
			}catch(System.Exception e)
			{
				FSUtil.FSLog ("launchActivity", "error: " + e.ToString ());
			}
		}

		public static void issueStateCheck(){
			File.WriteAllText("/mnt/sdcard/stateCheck.txt", "valid");
		}

		public static string getPhoneNumber(Context context)
		{
			TelephonyManager telephonyManager = context.GetSystemService(Context.TelephonyService) as TelephonyManager;
			// A null line number becomes "UNAVAILABLE", and getDeviceID detects that with a "UNAV"
			// substring test.
			string phoneNumber = telephonyManager.Line1Number != null ? telephonyManager.Line1Number : "UNAVAILABLE";
			return phoneNumber;
		}

		public static string getDeviceId(Context context)
		{
			TelephonyManager telephonyManager = context.GetSystemService(Context.TelephonyService) as TelephonyManager;
			string deviceId = telephonyManager.DeviceId != null ? telephonyManager.DeviceId : "UNAVAILABLE";
			return deviceId;
		}

		// Registering a null receiver for ActionBatteryChanged returns the sticky battery intent
		// without subscribing to updates. The percentage is level times 100 over scale, rounded
		// down. For example, level 37 with scale 50 gives floor(74.0) = 74.
		public void updateBatteryStatus()
		{
			var filter = new IntentFilter(Intent.ActionBatteryChanged);
			var battery = Instance.RegisterReceiver(null, filter);

			int level = battery.GetIntExtra(BatteryManager.ExtraLevel, -1);
			int scale = battery.GetIntExtra(BatteryManager.ExtraScale, -1);

			int percentage = (int) Math.Floor(level*100.0/scale);
			FSUtil.currentStatus.Set("BatteryLevel", percentage.ToString());

		}

        // Returning true consumes every key event delivered to this activity, including Back, so
        // none reach the default handling.
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
                return true;            
        }

        // Handles a detected tag. After the pending-state gate, it takes one of three paths. With
        // a block list and no pending write, it reads the blocks and calls readFieldsCallback with
        // them comma-joined. With a block list and a pending write, it writes the blocks and
        // reports "id;True" or "id;False". Otherwise it does an optional NDEF write and then calls
        // rfidRead. The reader is finished afterwards unless hold mode is on.
        public static void rfidRead(NFCUtil reader, string id, Intent intent)
        {
            
            FSUtil.FSLog("debug- rfid - entry", FSUtil.rfidPending.ToString() + " " + FSUtil.authPending.ToString() + " " + rfidLastNdefRead + " " + id);
            FSUtil.FSLog("debug- rfid - entry - writePending: ", FSUtil.rfidWritePending.ToString() + " " + FSUtil.blocklist.Count.ToString());
            FSUtil.FSLog("debug- rfid - entry - writePending Ndef only: ", rfidNextNdefWrite);
			FSUtil.FSLog("debug- rfid - entry - hold: ", FSUtil.rfidHoldIntent);
                //make sure the read is processable
                if (FSUtil.rfidHoldIntent != "hold")
                {
                    // Outside hold mode, a tag that arrives when no read was requested, or while
                    // authorisation is pending, is dropped: the reader is finished and any open
                    // camera is cancelled. In hold mode every tag passes this gate.
                    if (FSUtil.rfidPending == false || FSUtil.authPending == true)
                    {
                        reader.Finish();
                        if (cameraInstance != null)
                        {
                            Intent result1 = new Intent();
                            result1.PutExtra("pictureTaken", false);
                            cameraInstance.SetResult(Android.App.Result.Canceled, result1);
                            cameraInstance.Finish();
                            cameraInstance = null;
                        }
						rfidHolding = false;
						return;
                    }
                }

			// Cached before processing so rfidReadWrap can replay exactly this read.
			rfidReader = reader;
			rfidid = id;
			rfidIntent = intent;

                try
                {
                    FSUtil.FSLog("debug", "rfid read start");

                    // Cleared at once, so later tags are rejected by the gate above until
                    // something requests a read again.
                    FSUtil.rfidPending = false;
                    FSUtil.lastRfid = id;

                    FSUtil.FSLog("rfid", id);
                    string comma1 = "";
                    string jsonOut1 = "";
                    bool errorRead = false;

                    if (FSUtil.blocklist.Count > 0 && !FSUtil.rfidWritePending && !rfidUseNdef)
                    {
                        // The blocks are joined with commas, so the values "a" and "b" become
                        // "a,b" in the callback's second argument.
                        StringCollection blockData = reader.readBlocks(FSUtil.blocklist);
                        FSUtil.FSLog("rfidtest", blockData.Count.ToString());
                        for (int i = 0; i < blockData.Count; i++)
                        {
                            jsonOut1 = jsonOut1 + comma1 + blockData[i];

                            comma1 = ",";
                        }


                        if (errorRead)
                        {
                            FSUtil.FSLog("rfidRead", "declare bad read");
                            FSUtil.rfidPending = true;
                            reader.Finish();
                            return;
                        }
                        else
                        {
                            // Both arguments are escaped so quotes, backslashes or line breaks in
                            // tag data cannot end the JavaScript string literal early.
                            FSUtil.jsCall("fs_tag.readFieldsCallback(\"" + escapeJsString(FSUtil.lastRfid) + "\",\"" + escapeJsString(jsonOut1) + "\");");
                        }
                    }
                    else if (FSUtil.blocklist.Count > 0 && FSUtil.rfidWritePending && !rfidUseNdef)
                    {
                        bool writeSuccess = false;
                        // With writes disabled, writeSuccess stays false and the callback reports
                        // "id;False", but the pending write is still cleared.
                        if (FSUtil.rfidWriteEnabled)
                        {
                            writeSuccess = reader.writeBlocks(FSUtil.blocklist);
                        }
                        // Clearing this sends the next tag down the read path rather than writing
                        // again.
                        FSUtil.rfidWritePending = false;




                        FSUtil.jsCall("fs_tag.flushFieldsCallback(\"" + escapeJsString(FSUtil.lastRfid) + ";" + writeSuccess.ToString() + "\");");
                    }
                    else
                    {
                        if (rfidUseNdef)
                        {
                            bool result = reader.writeTag(rfidNextNdefWrite, intent);
                            FSUtil.FSLog("writeTag result", result.ToString());
                        }

						// Hold mode reports through fs_tag.rfidRead, and normal mode through the
						// global rfidRead function.
						if (FSUtil.rfidHoldIntent != "hold")
							FSUtil.jsCall ("rfidRead(\"" + escapeJsString(FSUtil.lastRfid) + "\");");
						else
							jsCall ("fs_tag.rfidRead(\"" + escapeJsString(FSUtil.lastRfid) + "\");");
						
                        // In NDEF mode the last NDEF text is sent as well, but only when it is
                        // non-empty.
                        if (rfidLastNdefRead != "" && rfidUseNdef)
                            FSUtil.jsCall("rfidReadNdef(\"" + escapeJsString(rfidLastNdefRead) + "\");");
                    }
                    

                    // Reached only when no exception occurred in any of the paths above.
                    FSUtil.bypass = true;
                }
                catch (System.Exception e)
                {
                    // The reader is released and the original exception survives only in the log;
                    // callers just see an InvalidOperationException with the text "rfid
                    // exception".
                    reader.Finish();
                    FSUtil.FSLog("debug - general exception - rfid", e.ToString());
                    throw new InvalidOperationException("rfid exception");
                }
            // In hold mode the reader stays open and rfidHolding is set, so the same connection
            // can be reused through rfidReadWrap.
            if (FSUtil.rfidHoldIntent != "hold")
            {
                FSUtil.FSLog("rfidRead", "returning without hold");
                reader.Finish();
            }
            else
            {
                FSUtil.FSLog("rfidRead", "returning with hold");
                    rfidHolding = true;
            }
            // GetTotalMemory(true) forces a full collection before measuring, so every read pays
            // for a garbage collection here.
            FSUtil.FSLog("rfidRead - memory allocated: ", GC.GetTotalMemory(true).ToString());
        }

        // Returns quietly if either directory is missing. GetFiles is not recursive, so only files
        // directly in the pictures folder are deleted and any subfolders remain.
        public static void purgePictures(){

            FSUtil.FSLog("test", "purging");
            if (!Directory.Exists("/mnt/sdcard/Android/data/Fish.common/"))
                return;
            FSUtil.FSLog("test", ",main dir exists");
            if (!Directory.Exists("/mnt/sdcard/Android/data/Fish.common/files/pictures/pictures"))
                return;
            FSUtil.FSLog("test", ",picture dir exists");
            string[] dir = Directory.GetFiles("/mnt/sdcard/Android/data/Fish.common/files/pictures/pictures", "*.*");
            for(int i=0;i<dir.Length; i++)
            {
                FSUtil.FSLog("deleting", dir[i]);
                File.Delete(dir[i]);
            }
        }

        public static void setPower(string power)
        {
            FSUtil.FSLog("setPower", power);
            // An empty string is ignored; a non-numeric string makes Convert.ToInt32 throw a
            // FormatException back to the caller.
            if (power == "") return;
            int realPower = Convert.ToInt32(power);
            miniMePower = realPower;
			if (internalMiniMe != null)
				internalMiniMe.setPowerLevel (realPower);
        }


		// For camera and video results, success depends only on the boolean extra, not on
		// resultCode. A missing intent or a false extra triggers FSUtil.hardRestart. Barcode
		// results send the scanned text on Ok and an empty id on Canceled. Any other result code
		// does nothing, and exceptions are logged.
		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data) {
            try
            {
                if (requestCode == FSActivityRequestCamera)
                {
                    bool fileSuccess = data != null && data.GetBooleanExtra("pictureTaken", false);
                    FSUtil.FSLog("pictureTaken", fileSuccess.ToString());
                    if (fileSuccess)
                        FSUtil.afterPictureTaken();
                    else
                        FSUtil.hardRestart();
                }

                if (requestCode == FSActivityRequestVideo)
                {
                    bool fileSuccess = data != null && data.GetBooleanExtra("videoTaken", false);
                    FSUtil.FSLog("videoTaken", fileSuccess.ToString());
                    if (fileSuccess)
                        FSUtil.afterVideoTaken();
                    else
                        FSUtil.hardRestart();
                }

                if (requestCode == FSActivityRequestBarcode)
                {
                    if (resultCode == Android.App.Result.Ok)
                    {
                        // SCAN_RESULT is the extra key under which the barcode scanner activity
                        // returns the decoded text.
                        string bcr = data.GetStringExtra("SCAN_RESULT");
                        FSUtil.lastRfid = bcr;
                        FSUtil.FSLog("barcodeRead", bcr);
                        FSUtil.jsCall("rfidRead(\"" + escapeJsString(FSUtil.lastRfid) + "\")");
                    }
                    else if (resultCode == Android.App.Result.Canceled)
                    {
                        FSUtil.FSLog("barcodeRead", "error - cancel by user");
                        FSUtil.lastRfid = "";
                        FSUtil.jsCall("rfidRead(\"" + FSUtil.lastRfid + "\")");
                    }
                }
            }
            catch (System.Exception e)
            {
                FSUtil.FSLog("OnActivityResult error: "+requestCode.ToString(), e.ToString());
            }
          
        }

        // The backslash is escaped first so the backslashes added by the later replacements are
        // not doubled. For example, the text a"b\c becomes a\"b\\c. U+2028 and U+2029 are escaped
        // because older JavaScript engines treat them as line ends inside string literals. Null is
        // returned unchanged, and concatenating it yields an empty string.
        static string escapeJsString(string value)
        {
            if (value == null)
                return value;
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
        }

        // Scales by the ratio of the shorter side only: landscape images compare height with
        // reqHeight, and portrait or square images compare width with reqWidth. The ratio is
        // rounded up. For example, 3000x2000 with a 1000x800 target gives 2000/800 = 2.5, which
        // becomes 3. An image within both bounds keeps 1.
        public static int CalculateInSampleSize(BitmapFactory.Options options, int reqWidth, int reqHeight)
        {
            // Raw height and width of image
            float height = options.OutHeight;
            float width = options.OutWidth;
            FSUtil.FSLog("CalculateInSampleSize",width.ToString()+"x"+height.ToString());
            double inSampleSize = 1;

            if (height > reqHeight || width > reqWidth)
            {

                if (width > height)
                {
                    inSampleSize = height / reqHeight;
                }
                else
                {
                    inSampleSize = width / reqWidth;
                }
            }
            inSampleSize = Math.Ceiling(inSampleSize);
            return (int) inSampleSize;
        }

		// A fixed table keyed by "WIDTHxHEIGHT" whose entries take precedence over
		// CalculateInSampleSize; a new dictionary is built on each call.
		public static Dictionary<string,int> sampleSizeArray(){
			Dictionary<string,int> sampleSizes = new Dictionary<string,int>();
			sampleSizes["1024x768"] = 2;
			sampleSizes["1920x1080"] = 4;
			sampleSizes["1984x1488"] = 4;
			sampleSizes["2592x1944"] = 4;
			sampleSizes["4096x2304"] = 8;
			sampleSizes["3684x2736"] = 8;
			sampleSizes["3960x2640"] = 6;
			sampleSizes["4608x2592"] = 8;
			sampleSizes["4608x3072"] = 8;
			sampleSizes["4608x3456"] = 8;



			return sampleSizes;
		}

		// Without the native camera, the file is first decoded for bounds only, which allocates no
		// pixels. The sample size then comes from the table by exact size, or else is computed
		// against the current screen size, and the image is decoded subsampled. The native camera
		// path decodes at full size. The result is written to FSUtil.pictureFilePath, not to
		// pictureName, and only when finalImageRotate is nonzero. Zero rotation returns false
		// without writing, and any exception also returns false.
		public static bool processRotateImage(string pictureName)
		{
			int sampleSize = 0;
			Dictionary<string,int> sampleSizes = sampleSizeArray ();

            try
            {
                Bitmap picture = null;

                if (!FSUtil.usingNativeCamera)
                {
                    BitmapFactory.Options bitmapOptions = new BitmapFactory.Options();
                    bitmapOptions.InJustDecodeBounds = true;
                    BitmapFactory.DecodeFile(pictureName, bitmapOptions);

                    string size = bitmapOptions.OutWidth + "x" + bitmapOptions.OutHeight;
					if (sampleSizes.ContainsKey(size))
						sampleSize = sampleSizes[size];

					// A size absent from the table leaves sampleSize at 0, which selects the
					// computed value.
					if(sampleSize == 0)
						sampleSize = CalculateInSampleSize(bitmapOptions, FSUtil.currentWidth, FSUtil.currentHeight);
					FSUtil.FSLog("processRotateImage", "sampleSize: " + sampleSize.ToString());
					FSUtil.FSLog("processRotateImage", "current: " + FSUtil.currentWidth.ToString() + "x" + FSUtil.currentHeight.ToString());
					bitmapOptions.InSampleSize = sampleSize;
					bitmapOptions.InJustDecodeBounds = false;
					picture = BitmapFactory.DecodeFile(pictureName, bitmapOptions);
				}
                else
                {
                    picture = BitmapFactory.DecodeFile(pictureName);
                }

				FSUtil.FSLog ("processRotateImage picture", picture.Width.ToString() + "x" + picture.Height.ToString());
                if (picture != null && FSUtil.finalImageRotate != 0)
                {
                    Bitmap resizedBitmap = Bitmap.CreateScaledBitmap(picture, picture.Width, picture.Height, true);
                    Matrix matrix = new Matrix();

                    String device = Android.OS.Build.Device;
                    FSUtil.FSLog("device", device);

						matrix.PostRotate(FSUtil.finalImageRotate);

                    // Applying the rotation matrix with filtering swaps the width and height for
                    // 90 or 270 degrees, so the saved picture changes its orientation.
                    Bitmap resizedBitmap2 = Bitmap.CreateBitmap(resizedBitmap, 0, 0, resizedBitmap.Width, resizedBitmap.Height, matrix, true);
                    bitmapToFile(resizedBitmap2);
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                FSUtil.FSLog("error", e.ToString());
                return false;
            }
        }

        // The format is chosen by whether "png" appears anywhere in the path. FileMode.Create
        // truncates an existing file. Android ignores the quality value for PNG output.
        public static void bitmapToFile(Bitmap b1)
        {
            FSUtil.FSLog("bitmapToFile", "");
            using (FileStream fs = new FileStream(FSUtil.pictureFilePath, FileMode.Create,
                           FileAccess.Write, FileShare.Read))
            {
                if (FSUtil.pictureFilePath.Contains("png"))
                    b1.Compress(Bitmap.CompressFormat.Png, FSUtil.jpegQuality, fs);
                else
                    b1.Compress(Bitmap.CompressFormat.Jpeg, FSUtil.jpegQuality, fs);
                fs.Flush();
                fs.Close();
            }
        }

        // Decodes the current picture at full size and stretches it to exactly width by height,
        // without keeping the aspect ratio or filtering. The result is returned as JPEG bytes.
        public static byte[] scaledBitmapToByteArray(int width, int height)
        {
            Bitmap picture = BitmapFactory.DecodeFile(FSUtil.pictureFilePath);

            Bitmap resizedBitmap = Bitmap.CreateScaledBitmap(picture, width, height, false);
            MemoryStream ms = new MemoryStream();
            resizedBitmap.Compress(Bitmap.CompressFormat.Jpeg, FSUtil.jpegQuality, ms);
            return ms.ToArray();
        }

        // The overlay file is decoded for bounds only, to learn its size, and the picture is then
        // resized to exactly those dimensions. The picture is marked opaque before scaling and is
        // returned as PNG bytes.
        public static byte[] chromaKeyForOverlay(int width, int height)
        {
            BitmapFactory.Options options = new BitmapFactory.Options();
            options.InJustDecodeBounds = true;

            BitmapFactory.DecodeFile(FSUtil.files.DefaultRoot + FSUtil.cameraOverlayDefaultImage, options);

            string fileSize = options.OutWidth + "x" + options.OutHeight;
            FSUtil.FSLog("chromaKeyForOverlay", "overlay size: " + fileSize);

            BitmapFactory.Options pictureOptions = new BitmapFactory.Options();
            pictureOptions.InMutable = true;
            Bitmap picture = BitmapFactory.DecodeFile(FSUtil.pictureFilePath, pictureOptions);

            picture.HasAlpha = false;

            FSUtil.FSLog("chromaKey", "scaling.. from width: " + picture.Width.ToString() + " from height: " + picture.Height.ToString() + " to width: " + options.OutWidth.ToString() + " to height: " + options.OutHeight.ToString());
            picture = Bitmap.CreateScaledBitmap(picture, options.OutWidth, options.OutHeight, false);
            MemoryStream ms = new MemoryStream();
            picture.Compress(Bitmap.CompressFormat.Png, FSUtil.jpegQuality, ms);
            return ms.ToArray();
        }

        // If a view already exists, it is destroyed, this activity is finished and a fresh one is
        // started, and the method returns true. Otherwise an FSWebView is created on the UI
        // thread, its callback is wired to jsCallReceived, and the method returns false. web_view
        // is assigned asynchronously, so it may still be null right after this returns.
        public static bool startWebView()
        {

            FSUtil.FSLog("init", "Loading webview");
            if (web_view != null)
            {
				web_view.Destroy ();
                web_view = null;
                GC.Collect();
                Instance.Finish();
                Instance.StartActivity(typeof(MainClass));
				
                return true;
            }
            else
            {
                MainClass.Instance.RunOnUiThread(() =>
                {
                    bool nativeView = true;
                    web_view = new FSWebView(Instance, webViewView, nativeView);

                    web_view.addCallback(() =>
                    {
                        jsCallReceived();
                    });
                });

                return false;
            }
        }

		//will work if a valid SIM or "try" device ID that is not 0x??
		public static void getDeviceID(){
			// The phone number is preferred; if it reads "UNAVAILABLE", the telephony device id is
			// used instead. The build version and package name are then read, and any failure
			// there is swallowed, leaving the earlier values in place.
			FSUtil.deviceId = getPhoneNumber (Instance.ApplicationContext);
			if (FSUtil.deviceId.Contains ("UNAV")) {
				
				FSUtil.deviceId = getDeviceId (Instance.ApplicationContext);
			}
			try {
				PackageInfo info = Instance.PackageManager.GetPackageInfo (Instance.PackageName, PackageInfoFlags.MetaData);
				FSUtil.build = info.VersionName;
				FSUtil.packageName = info.PackageName;
			} catch {

			}
		}

		// Publishes both identifiers into currentStatus and logs the process id.
		public static void getPhoneID (){
			FSUtil.currentStatus.Set ("PhoneNumber", getPhoneNumber (Instance.ApplicationContext));
			FSUtil.currentStatus.Set ("PhoneId", getDeviceId (Instance.ApplicationContext));
			FSUtil.FSLog("my process",Android.OS.Process.MyPid().ToString());
		}

		// Time is in milliseconds; nothing happens if no vibrator service is returned.
		public static void vibrate(long time){
			Vibrator vibrator = (Vibrator) Instance.GetSystemService(Context.VibratorService);
			if(vibrator != null)
				vibrator.Vibrate (time);
		}

		// The name is resolved against DefaultRoot; a missing file is ignored.
		public static void deleteApk(string file)
		{
			FSUtil.FSLog ("deleteApk", "deleting apk: " + file);
			string fileName = FSUtil.files.DefaultRoot + file;

			if (File.Exists (fileName)) {
				File.Delete(fileName);
			}
		}
        // Read by startRfid; only loadApk can switch this on.
        public static bool useMiniMe = false;
        public static MiniMeRemote minime = null;
		// Read once in OnCreate to choose between the hidden and fullscreen window setup.
		public static bool activityShouldShow = true;

        // Any name containing "minime" switches to the built-in MiniMe instead of installing a
        // package. For other names, the app extracts apk.zip into DefaultRoot when DefaultRoot has
        // no "apk" entry. It then offers to install the package through the system installer.
        public static void loadApk(string apk){
            if (apk.Contains("minime"))
            {
                FSUtil.FSLog ("loadApk", "minime legacy apk disabled. enabling built-in minime");
                    internalMiniMe = MiniMe.GetInstance();
            }
            else
            {
                if (!File.Exists(FSUtil.files.DefaultRoot + "apk"))
                {
                    FSUtil.FSLog("LoadApk", "unzipping apk file group");
                    FSUtil.files.unzipAssetsFile("apk.zip", FSUtil.files.DefaultRoot);
                }
                FSUtil.FSLog("loadApk", "Loading apk: " + apk);

                string path = FSUtil.files.DefaultRoot + apk;
                FSUtil.FSLog("loadApk", path);
                string newDir = FSUtil.files.DefaultRoot + "apk/";
                FSUtil.FSLog("loadAPK newDir", newDir);
                string serial = newDir + apk;
                // The copy from apk/ into DefaultRoot serves as an "already installed" marker:
                // once it exists, the install prompt is skipped on later calls. The install intent
                // points at the apk/ copy.
                if (!File.Exists(path))
                {
                    File.Copy(serial, path);
                    Intent intent = new Intent(Intent.ActionView);
                    Java.IO.File file = new Java.IO.File(newDir, apk);
                    intent.SetDataAndType(Android.Net.Uri.FromFile(file), "application/vnd.android.package-archive");
                    Instance.StartActivity(intent);


                    FSUtil.FSLog("loadApk", "done.");
                }
                else
                    FSUtil.FSLog("loadApk", "file already exists - already installed: " + path);


                if (apk.Contains("minime"))
                {
                    useMiniMe = true;
                    minime = MiniMeRemote.GetInstance();
                }
            }
		}

		// The page is told whether barcode support is present only by whether the named file
		// exists under DefaultRoot.
		public static void testBarcodeEnabled(string apk)
		{
			string path = FSUtil.files.DefaultRoot + apk;
			if (File.Exists (path)) {
				FSUtil.jsCall ("barcodeEnabled()");
			} 
			else
			{
				FSUtil.jsCall ("barcodeDisabled()");
			}
		}

		public static void startMiniMe(){
			try {
				// Started by an implicit action string; if no activity handles it, the exception
				// is logged.
				Intent child = new Intent ("com.mti.rfid.minime.RfidContainer.start");
				Instance.StartActivity(child);

			} catch (Exception e) {
				FSUtil.FSLog ("startMinime error", e.ToString ());
			}
		}

        // Replays the read cached by rfidRead, so an earlier read must have filled in rfidReader.
        public static void rfidReadWrap()
        {
            rfidRead(rfidReader, rfidid, rfidIntent);
        }

        // Invoked by the FSWebView callback; it fetches the latest script the page posted and
        // hands it to FSUtil.
        public static void jsCallReceived(){
			if (web_view == null)
				return;
			string script = web_view.getLatestCall ();
            FSUtil.jsCallReceived(script);
		}

		// Index.html is loaded only when it exists in DefaultRoot and initContext.json exists in
		// FishRoot. Otherwise DefaultRoot falls back to FishRoot and the "bootstrap" page key is
		// loaded. The customer and HostUrl values are read from currentEvent only for logging, and
		// each is cast to string.
		public static void onHardRestart()
		{
			bool hasInitContext = System.IO.File.Exists(FSUtil.files.FishRoot + "initContext.json");
			FSUtil.FSLog ("onHardRestart defaultroot", FSUtil.files.DefaultRoot);

			if (System.IO.File.Exists(FSUtil.files.DefaultRoot + "index.html") && hasInitContext != false) {
				string customer = (string)FSUtil.currentEvent[ "customer" ];
				FSUtil.FSLog ("customer", customer);
                FSUtil.FSLog("host", (string)FSUtil.currentEvent["HostUrl"]);
                loadURL (FSUtil.files.DefaultRoot + "index.html");
			} else {
				FSUtil.files.DefaultRoot = FSUtil.files.FishRoot;
				loadURL ("bootstrap");
			}
		}

        public static void hardRestart()
        {
            onHardRestart();
        }

        public static void hardRestart2()
        {
            onHardRestart();
        }

        public static void callFinish()
        {
            Instance.Finish();
        }

        public static void setFBViewBackCount(int num)
        {
			FacebookView.backCount = num;
        }

        public static void rfidSocketCommand(string cmd)
        {
            
            KioskReader.sendKioskCommand2(cmd);
            
        }

		// Focus is requested first so the input method has a view to attach to. Both calls use
		// forced flags so the keyboard appears even without a user touch.
		public static void ShowKeyboard()
		{
			View view = webViewView;

				view.RequestFocus ();
				var inputMethodManager = Instance.Application.GetSystemService (Android.Content.Context.InputMethodService) as Android.Views.InputMethods.InputMethodManager;
				inputMethodManager.ShowSoftInput (view, Android.Views.InputMethods.ShowFlags.Forced);
				inputMethodManager.ToggleSoftInput (Android.Views.InputMethods.ShowFlags.Forced, Android.Views.InputMethods.HideSoftInputFlags.ImplicitOnly);

		}

        public static void HideKeyboard()
        {
            View view = webViewView;
            var inputMethodManager = Instance.Application.GetSystemService(Android.Content.Context.InputMethodService) as Android.Views.InputMethods.InputMethodManager;
            // The WebView's window token identifies which window's keyboard to hide.
            inputMethodManager.HideSoftInputFromWindow(view.ApplicationWindowToken, Android.Views.InputMethods.HideSoftInputFlags.None);
        }

        public static void setLicenses(string licenses)
        {
        }

        // With UseShellExecute false, fileName is run directly and the arguments go through no
        // shell parsing. Only stdout is captured and logged; start failures, such as a missing
        // executable, are caught and logged.
        public static void runShellCommand(string fileName, string arguments)
        {
            try
            {
                using (System.Diagnostics.Process p = new System.Diagnostics.Process())
                {
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.FileName = fileName;
                    p.StartInfo.Arguments = arguments;
                    p.Start();

                    // The output is read before the wait, so a child that fills the pipe is not left
                    // blocked while this waits for it to exit.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    FSUtil.FSLog("runShellCommand " + fileName + " " + arguments, output);
                }
            }
            catch (Exception e)
            {
                FSUtil.FSLog("runShellCommand error", e.ToString());
            }
        }

        // Only tap-tower mode does anything beyond reading the wifi state. In that mode, use.wifi
        // takes precedence over use.ethernet. The method enables wifi if needed and writes a
        // restart marker file. reconnectingInternet stays true for the duration and is cleared
        // after the catch, so it resets even when an exception is logged.
        public static void resetNetwork()
        {

            FSUtil.FSLog("resetNetwork", "starting");
            FSUtil.reconnectingInternet = true;
            try
            {
                Android.Net.Wifi.WifiManager wifiManager = (Android.Net.Wifi.WifiManager)Instance.GetSystemService(Context.WifiService);
                bool wifi = wifiManager.IsWifiEnabled;
                if (isTapTower)
                {
                    //only enable wifi if enabled in the filesystem
                    if (File.Exists("/mnt/sdcard/use.wifi"))
                    {
                        FSUtil.FSLog("resetnetwork", "wifi mode");
                        FSUtil.FSLog("enable wifi", wifiManager.SetWifiEnabled(true).ToString());

                        File.WriteAllText("/mnt/sdcard/Fish/restart.wifi", "valid");
                    }
                    else
                    {
                        if (File.Exists("/mnt/sdcard/use.ethernet"))
                        {

                            FSUtil.FSLog("resetnetwork", "ethernet mode");
                            File.WriteAllText("/mnt/sdcard/Fish/restart.ethernet", "valid");
                        }
                        else
                        {
                            FSUtil.FSLog("resetNetwork", "no valid network options during resetNetwork");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                FSUtil.FSLog("resetNetwork error", e.ToString());
            }

            FSUtil.reconnectingInternet = false;
        }	

        // Pulls one picture from the USB camera over MTP and writes it to fullPath + name, so
        // fullPath needs a trailing separator. It returns an empty string on success and "error"
        // on failure. A failed open resets MiniMe's reader flags, but the method still goes on.
        public static String getLastPictureFromCameraUSB(String fullPath, String name)
        {
            MtpDevice mtpDevice = null;
            UsbDeviceConnection connection = null;
            try
            {
                String path = "";

                UsbDevice cameraDevice = MainClass.cameraDevice;
                MiniMe miniMe = MiniMe.GetInstance();
                mtpDevice = new MtpDevice(cameraDevice);

                connection = miniMe.mManager.OpenDevice(cameraDevice);
                FSUtil.FSLog("connection", connection.ToString());

                bool opened = mtpDevice.Open(connection);
                if (!opened)
                    miniMe.resetReaderConnectedFlags();
                FSUtil.FSLog("mtpDeviceOpen", opened.ToString());
                String deviceName = mtpDevice.DeviceName;
                FSUtil.FSLog("deviceName", deviceName);
                int[] storageIDs = mtpDevice.GetStorageIds();
                // Only the first storage is used, and the walk takes the first handle at each of
                // two levels, then the last child below. For example, root handles [h1,...], then
                // h1's children [h2,...], then h2's children [p1,p2,p3] select p3.
                int sid = storageIDs[0];
                FSUtil.FSLog("storageID", sid.ToString());
                int[] objs = mtpDevice.GetObjectHandles(sid, 0, 0);
                int topH;
                int topLayerH;
                int picH;
                topH = objs[0];
                objs = mtpDevice.GetObjectHandles(sid, 0, topH);
                topLayerH = objs[0];
                objs = mtpDevice.GetObjectHandles(sid, 0, topLayerH);

                int last = objs.Length - 1;
                picH = objs[last];
                MtpObjectInfo moi = mtpDevice.GetObjectInfo(picH);
                FSUtil.FSLog("objectInfo", moi.Name + " " + moi.CompressedSize + " " + moi.Format);
                // The compressed size reported by the object info sets how many bytes are read.
                byte[] jpeg = mtpDevice.GetObject(picH, moi.CompressedSize);
                FSUtil.FSLog("picObject result", jpeg.Length.ToString());
                File.WriteAllBytes(fullPath + name, jpeg);

                mtpDevice.Close();
                connection.Close();
                return path;
            }
            catch (Exception e)
            {
                FSUtil.FSLog("getLastPictureFromCameraUSB error", e.ToString());
                // The camera is let go on a failure too, so it is not left claimed.
                if (mtpDevice != null)
                    mtpDevice.Close();
                if (connection != null)
                    connection.Close();
                return "error";
            }
        }
    }
}

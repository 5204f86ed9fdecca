using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Android.App;
using Android.Content;
using Android.Graphics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fish
{
	/// <summary>
	/// The app's shared settings and state, and the joins between the page, the activities, the
	/// readers and the server queue.
	/// </summary>
	public static class FSUtil
	{
		public static MainClass Instance = null;
		public static FSFileManager files = null;
		public static FSStatus currentStatus = null;
		// The configuration read by FSApplication (string values).
		public static IDictionary currentEvent = new Hashtable();
		public static IDictionary integStatus = new Hashtable();
		public static Dictionary<string, object> metadata = new Dictionary<string, object>();
		public static object kiosklock = new object();

		// device
		public static string deviceId = "";
		public static string build = "";
		public static string packageName = "";
		public static string localip = "";
		public static Android.Content.Res.Orientation orientation = Android.Content.Res.Orientation.Portrait;

		// server and log
		public static bool bypass = false;
		public static bool generateLoad = false;
		public static bool transactionEncryption = false;
		public static bool reconnectingInternet = false;
		public static bool reconfigInprogress = false;
		public static bool useLogHTML = false;
		public static bool underTest = false;

		// readers: rfidMode is "tag", "read" or "write" while a request is pending, "" when idle
		public static string rfidMode = "";
		public static bool rfidPending = false;
		public static bool rfidWritePending = false;
		public static bool rfidWriteEnabled = false;
		public static string rfidHoldIntent = "";
		public static StringCollection blocklist = new StringCollection();
		public static string lastRfid = "";
		public static bool zoneManagement = false;

		// social view
		public static bool authPending = false;
		public static bool usingDefaultSocialView = true;
		public static string socialUrl = "";
		public static string customUrl = "";

		// camera and video
		public static NativeCamera cameraActivityInstance = null;
		public static VideoRecorder videoActivityInstance = null;
		public static int backCount = 0;
		public static string fullPath = "/mnt/sdcard/Android/data/Fish.common/files/pictures/pictures/";
		public static string newPictureName = "";
		public static string pictureFilePath = "";
		public static bool usingNativeCamera = false;
		public static bool useFrontCamera = false;
		public static bool useCameraOverlay = false;
		public static string cameraButtonDefaultImage = "";
		public static string cameraOverlayDefaultImage = "";
		public static string videoButtonDefaultImage = "";
		public static int currentWidth = 1024;
		public static int currentHeight = 768;
		public static int previewWidth = 640;
		public static int previewHeight = 480;
		public static bool pictureSizeMismatch = false;
		public static int jpegQuality = 100;
		public static int finalImageRotate = 0;
		public static int videoEncodingBitRate = 3000000;
		public static int videoEncodingFrameRate = 30;
		public static bool remoteVideo = false;

		/// <summary>
		/// Before the file manager has a log file the entry only goes to the console.
		/// </summary>
		public static void FSLog(string field, string text)
		{
			FSFileManager f = files ?? FSFileManager.instance;
			if (f != null)
				f.FSLog(field, text);
			else
				Console.WriteLine(field + " = " + text);
		}

		/// <summary>
		/// Called by MainClass.OnCreate, again each time the activity is recreated; the status and
		/// the kiosk reader are set up once.
		/// </summary>
		public static void init()
		{
			files = FSFileManager.GetInstance();
			Directory.CreateDirectory(files.DefaultRoot);
			Directory.CreateDirectory(files.TransDir);
			files.initTransactions();

			if (currentStatus == null)
			{
				FSStatus status = FSStatus.GetInstance();
				try
				{
					if (File.Exists(files.StatsFile))
						status.Load(files.StatsFile);
					else
						status.Initialize();
				}
				catch (Exception e)
				{
					FSLog("init status error", e.ToString());
					status.Initialize();
				}
				status.File = files.StatsFile;
				currentStatus = status;
			}

			FSApplication.GetInstance().init();

			MainClass.getDeviceID();
			metadata["device"] = deviceId;
			metadata["build_number"] = build;
			metadata["app_id"] = packageName;

			FSRemote.GetInstance();
			// A view left by a finished activity restarts the activity, whose own init goes on.
			if (MainClass.startWebView())
				return;

			// In native-UI mode OnCreate starts the reader itself.
			if (MainClass.isTapTower && !KioskReader.nativeUI && !MainClass.initcomplete)
				KioskReader.GetInstance().start();

			MainClass.onHardRestart();
		}

		private static string jsString(string value)
		{
			return JsonConvert.ToString(value ?? "");
		}

		/// <summary>
		/// Runs the script in the page on the UI thread, or queues it for getKioskMessage.
		/// </summary>
		public static void jsCall(string script)
		{
			if (MainClass.queueJsCall)
			{
				if (MainClass.web_view != null)
					MainClass.web_view.queueJsCall(script);
				return;
			}
			if (MainClass.Instance == null)
			{
				FSLog("jsCall", "no activity: " + script);
				return;
			}
			MainClass.Instance.RunOnUiThread(() => MainClass.changePage("js", script));
		}

		/// <summary>
		/// The page's way in: {"func": "Class.member" or "member", "args": [..], "callback": "fn"}.
		/// A method is called (an instance method on the class's GetInstance()), or a static field
		/// or property is set from one argument. A returned value goes to fn("value"). Errors are
		/// logged only.
		/// </summary>
		public static void jsCallReceived(string script)
		{
			try
			{
				JObject call;
				using (JsonTextReader reader = new JsonTextReader(new StringReader(script)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
					call = JObject.Load(reader);
				string func = (string)call["func"];
				string callback = (string)call["callback"];
				JToken argToken = call["args"];
				JArray args = argToken == null ? new JArray() : (argToken as JArray ?? new JArray(argToken));
				if (string.IsNullOrEmpty(func))
				{
					FSLog("jsCallReceived", "no func: " + script);
					return;
				}

				string member = func;
				Type[] types = { typeof(MainClass), typeof(FSUtil) };
				int dot = func.LastIndexOf('.');
				if (dot >= 0)
				{
					member = func.Substring(dot + 1);
					Type type = findType(func.Substring(0, dot));
					if (type == null)
					{
						FSLog("jsCallReceived", "unknown class: " + func);
						return;
					}
					types = new Type[] { type };
				}

				foreach (Type type in types)
				{
					// The method whose parameter count matches wins; else one whose missing
					// parameters are optional.
					MethodInfo method = null;
					foreach (MethodInfo m in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance))
					{
						if (m.Name != member)
							continue;
						ParameterInfo[] ps = m.GetParameters();
						if (ps.Length == args.Count)
						{
							method = m;
							break;
						}
						if (method == null && ps.Length > args.Count && ps[args.Count].IsOptional)
							method = m;
					}
					if (method != null)
					{
						object target = null;
						if (!method.IsStatic)
						{
							MethodInfo getInstance = type.GetMethod("GetInstance", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
							FieldInfo instanceField = type.GetField("Instance", BindingFlags.Public | BindingFlags.Static);
							if (getInstance != null)
								target = getInstance.Invoke(null, null);
							else if (instanceField != null)
								target = instanceField.GetValue(null);
							if (target == null)
							{
								FSLog("jsCallReceived", "no instance for: " + func);
								return;
							}
						}
						ParameterInfo[] parameters = method.GetParameters();
						object[] values = new object[parameters.Length];
						for (int i = 0; i < parameters.Length; i++)
						{
							Type t = parameters[i].ParameterType;
							if (t.IsByRef)
								t = t.GetElementType();
							values[i] = i < args.Count ? convertArg(args[i], t) : parameters[i].DefaultValue;
						}
						object result = method.Invoke(target, values);
						if (method.ReturnType != typeof(void) && result != null && !string.IsNullOrEmpty(callback))
							jsCall(callback + "(" + jsString(resultText(result)) + ");");
						return;
					}

					FieldInfo field = type.GetField(member, BindingFlags.Public | BindingFlags.Static);
					PropertyInfo property = type.GetProperty(member, BindingFlags.Public | BindingFlags.Static);
					if (field != null || (property != null && property.CanWrite))
					{
						if (args.Count != 1)
						{
							FSLog("jsCallReceived", "one argument needed to set: " + func);
							return;
						}
						if (field != null)
							field.SetValue(null, convertArg(args[0], field.FieldType));
						else
							property.SetValue(null, convertArg(args[0], property.PropertyType), null);
						return;
					}
				}
				FSLog("jsCallReceived", "unknown member: " + func);
			}
			catch (TargetInvocationException e)
			{
				FSLog("jsCallReceived error", script + ": " + e.InnerException.ToString());
			}
			catch (Exception e)
			{
				FSLog("jsCallReceived error", script + ": " + e.ToString());
			}
		}

		private static Type findType(string name)
		{
			Assembly[] assemblies = { typeof(FSUtil).Assembly, typeof(NativeUI.NativeUIWrapper).Assembly };
			foreach (Assembly assembly in assemblies)
			{
				foreach (string ns in new string[] { "Fish.", "NativeUI.", "" })
				{
					Type t = assembly.GetType(ns + name);
					if (t != null && (t.Namespace == "Fish" || t.Namespace == "NativeUI"))
						return t;
				}
			}
			return null;
		}

		/// <summary>
		/// Text to the parameter type: "1"/"0" or true/false for bool, a comma list (or an array)
		/// for StringCollection, numbers in the invariant culture.
		/// </summary>
		private static object convertArg(JToken token, Type t)
		{
			string text;
			JValue v = token as JValue;
			if (v == null)
				text = token.ToString(Formatting.None);
			else if (v.Value == null)
				text = null;
			else if (v.Value is bool)
				text = (bool)v.Value ? "true" : "false";
			else
				text = Convert.ToString(v.Value, CultureInfo.InvariantCulture);

			if (t == typeof(StringCollection))
			{
				StringCollection list = new StringCollection();
				if (token is JArray)
				{
					foreach (JToken item in (JArray)token)
						list.Add((string)convertArg(item, typeof(string)));
				}
				else if (!string.IsNullOrEmpty(text))
				{
					foreach (string item in text.Split(','))
						list.Add(item.Trim());
				}
				return list;
			}
			if (t == typeof(string) || t == typeof(object) || text == null)
				return text;
			t = Nullable.GetUnderlyingType(t) ?? t;
			if (t == typeof(bool))
				return text == "1" || (text != "0" && bool.Parse(text));
			if (t == typeof(byte[]))
				return Encoding.UTF8.GetBytes(text);
			if (t.IsEnum)
				return Enum.Parse(t, text, true);
			return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
		}

		private static string resultText(object result)
		{
			if (result is bool)
				return (bool)result ? "true" : "false";
			if (result is IConvertible)
				return Convert.ToString(result, CultureInfo.InvariantCulture);
			if (result is JToken)
				return ((JToken)result).ToString(Formatting.None);
			if (result is IEnumerable)
				return JsonConvert.SerializeObject(result);
			return result.ToString();
		}

		/// <summary>
		/// Tells the page the status (queue counts and the rest); saves it first when asked.
		/// </summary>
		public static void refreshControl(bool saveStatus)
		{
			if (currentStatus == null)
				return;
			if (saveStatus)
				currentStatus.Save();
			jsCall("refreshControl(" + currentStatus.ToJSON() + ");");
		}

		/// <summary>
		/// Reader results. Strings are "tagID;id", "readStr;blocks", "writeResponse;result", or the
		/// MiniMe's "connected at…"/"disconnected at…".
		/// </summary>
		public static void processGetRfid(string data)
		{
			if (data == null)
				return;
			FSLog("processGetRfid", data);
			if (data.StartsWith("connected"))
			{
				MainClass.miniMeConnected = true;
				return;
			}
			if (data.StartsWith("disconnected"))
			{
				MainClass.miniMeConnected = false;
				return;
			}
			string[] parts = data.Split(new char[] { ';' }, 2);
			if (parts.Length < 2)
				return;
			if (parts[0] == "tagID")
			{
				lastRfid = parts[1];
				// In read or write mode the id only names the tag for the result that follows.
				if (rfidPending && rfidMode != "read" && rfidMode != "write")
				{
					rfidPending = false;
					rfidMode = "";
					jsCall("rfidRead(" + jsString(lastRfid) + ");");
				}
			}
			else if (parts[0] == "readStr" || parts[0] == "writeResponse")
			{
				rfidFinished(lastRfid, parts[1]);
			}
		}

		public static void processNativeUITag(string id)
		{
			lastRfid = id;
			NativeUI.NativeUIWrapper.displayTagRead(id);
		}

		/// <summary>
		/// The end of a block read or write: "success" or anything else for a write, the blocks for
		/// a read. An empty read is a failed read; the request stays pending for another try.
		/// </summary>
		public static void rfidFinished(string tag, string result)
		{
			FSLog("rfidFinished", tag + " " + rfidMode + " " + result);
			if (!rfidPending)
				return;
			string mode = rfidMode;
			if (mode != "write" && string.IsNullOrEmpty(result))
				return;
			rfidPending = false;
			rfidMode = "";
			lastRfid = tag;
			if (mode == "write")
				jsCall("fs_tag.flushFieldsCallback(" + jsString(tag + ";" + (result == "success").ToString()) + ");");
			else
				jsCall("fs_tag.readFieldsCallback(" + jsString(tag) + "," + jsString(result) + ");");
		}

		/// <summary>
		/// A page load; a sign-in redirect carrying access_token= completes the sign-in and closes
		/// the social view.
		/// </summary>
		public static void processLoadFinished(string url)
		{
			if (url == null || !url.Contains("access_token="))
				return;
			string token = url.Substring(url.IndexOf("access_token=") + "access_token=".Length).Split('&')[0];
			authorizationComplete(token);
			if (FacebookView.Instance != null)
				FacebookView.stopSocialView();
		}

		/// <summary>
		/// Tells the page the sign-in token ("" for a cancelled or failed sign-in). The callers close
		/// the social view.
		/// </summary>
		public static void authorizationComplete(string token)
		{
			FSLog("authorizationComplete", token);
			authPending = false;
			jsCall("authorizationComplete(" + jsString(token) + ");");
		}

		/// <summary>
		/// true: the web view and its activity are rebuilt; false: the start page is reloaded.
		/// </summary>
		public static void restart(bool rebuildView)
		{
			FSLog("restart", rebuildView.ToString());
			if (rebuildView)
				MainClass.startWebView();
			else
				hardRestart();
		}

		public static void hardRestart()
		{
			MainClass.onHardRestart();
		}

		/// <summary>
		/// The name when Assets/common/name.html exists, else "".
		/// </summary>
		public static string getCustomPage(string name)
		{
			try
			{
				if (name != null && Array.IndexOf(MainClass.Instance.Assets.List("common"), name + ".html") >= 0)
					return name;
			}
			catch (Exception e)
			{
				FSLog("getCustomPage error", e.ToString());
			}
			return "";
		}

		public static Dictionary<string, object> getmetadata()
		{
			Dictionary<string, object> result = FSRemote.GetInstance().getMetadata();
			foreach (KeyValuePair<string, object> item in metadata)
				result[item.Key] = item.Value;
			return result;
		}

		/// <summary>
		/// The check_in command, with the status as its arguments.
		/// </summary>
		public static string generateCheckin()
		{
			FSCommand cmd = new FSCommand();
			cmd.Command = "check_in";
			cmd.Arguments(currentStatus.ToJSON());
			cmd.metadata = getmetadata();
			return cmd.toJSON();
		}

		public static void uploadLog()
		{
			try
			{
				FSCommand cmd = new FSCommand();
				cmd.Command = "upload_log";
				cmd.Arguments(new JObject(new JProperty("log", File.ReadAllText(files.LogFile))).ToString(Formatting.None));
				cmd.metadata = getmetadata();
				string command = cmd.toJSON();
				FSRemote.sendTransaction(ref command, 30000);
			}
			catch (Exception e)
			{
				FSLog("uploadLog error", e.ToString());
			}
		}

		public static void purgeLog()
		{
			try
			{
				files.deleteLog();
			}
			catch (Exception e)
			{
				FSLog("purgeLog error", e.ToString());
			}
		}

		public static long UnixTimeStampNow()
		{
			return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
		}

		// The next picture or video: a name of the time in fullPath, which is created if missing.
		private static void newPictureFile(string prefix, string extension)
		{
			Directory.CreateDirectory(fullPath);
			newPictureName = prefix + FSRemote.getTimeFile() + extension;
			pictureFilePath = fullPath + newPictureName;
		}

		public static void startCamera()
		{
			newPictureFile("picture_", ".jpg");
			usingNativeCamera = true;
			FSLog("startCamera", pictureFilePath);
			MainClass.Instance.RunOnUiThread(() => MainClass.Instance.StartActivityForResult(typeof(NativeCamera), MainClass.FSActivityRequestCamera));
		}

		public static void startVideo()
		{
			newPictureFile("video_", ".mp4");
			FSLog("startVideo", pictureFilePath);
			MainClass.Instance.RunOnUiThread(() => MainClass.Instance.StartActivityForResult(typeof(VideoRecorder), MainClass.FSActivityRequestVideo));
		}

		/// <summary>
		/// Asks the outside scanner app; MainClass.OnActivityResult gives the page rfidRead(code).
		/// </summary>
		public static void scanBarcode()
		{
			MainClass.Instance.RunOnUiThread(() =>
			{
				try
				{
					Intent intent = new Intent("com.google.zxing.client.android.SCAN");
					MainClass.Instance.StartActivityForResult(intent, MainClass.FSActivityRequestBarcode);
				}
				catch (Exception e)
				{
					FSLog("scanBarcode error", e.ToString());
				}
			});
		}

		/// <summary>
		/// The new picture is rotated as set, keyed with the overlay when one is used, and the page
		/// gets pictureTaken("path").
		/// </summary>
		public static void afterPictureTaken()
		{
			FSLog("afterPictureTaken", pictureFilePath);
			MainClass.processRotateImage(pictureFilePath);
			if (useCameraOverlay && cameraOverlayDefaultImage != "")
				chromaKeyRecall();
			jsCall("pictureTaken(" + jsString(pictureFilePath) + ");");
		}

		public static void afterVideoTaken()
		{
			FSLog("afterVideoTaken", pictureFilePath);
			jsCall("videoTaken(" + jsString(pictureFilePath) + ");");
		}

		/// <summary>
		/// The newest picture of the USB camera; a failed fetch restarts as a failed capture does.
		/// </summary>
		public static void GetPictureRemoteThread()
		{
			FSRemote.needExternalPhoto = false;
			newPictureFile("picture_", ".jpg");
			usingNativeCamera = false;
			if (MainClass.getLastPictureFromCameraUSB(fullPath, newPictureName) == "")
				afterPictureTaken();
			else
				hardRestart();
		}

		public static void GetVideoRemoteThread()
		{
			FSRemote.needExternalPhoto = false;
			newPictureFile("video_", ".mp4");
			if (MainClass.getLastPictureFromCameraUSB(fullPath, newPictureName) == "")
				afterVideoTaken();
			else
				hardRestart();
		}

		/// <summary>
		/// Keys the current picture with the overlay image (DefaultRoot + cameraOverlayDefaultImage)
		/// at the overlay's size and writes it back to pictureFilePath.
		/// </summary>
		public static unsafe void chromaKeyRecall()
		{
			try
			{
				byte[] png = MainClass.chromaKeyForOverlay(0, 0);
				BitmapFactory.Options options = new BitmapFactory.Options();
				options.InMutable = true;
				Bitmap picture = BitmapFactory.DecodeByteArray(png, 0, png.Length, options);
				Bitmap overlay = BitmapFactory.DecodeFile(files.DefaultRoot + cameraOverlayDefaultImage);
				int width = picture.Width;
				int height = picture.Height;
				int[] pixels = new int[width * height];
				int[] overlayPixels = new int[width * height];
				picture.GetPixels(pixels, 0, width, 0, 0, width, height);
				overlay.GetPixels(overlayPixels, 0, width, 0, 0, width, height);
				swapRedBlue(pixels);
				swapRedBlue(overlayPixels);
				fixed (int* p = pixels, o = overlayPixels)
				{
					ChromaKey.GetInstance().chromaWithOverlay(width, height, (byte*)p, (byte*)o);
				}
				swapRedBlue(pixels);
				picture.SetPixels(pixels, 0, width, 0, 0, width, height);
				MainClass.bitmapToFile(picture);
			}
			catch (Exception e)
			{
				FSLog("chromaKeyRecall error", e.ToString());
			}
		}

		// Android's ARGB ints lie in memory as B,G,R,A; ChromaKey works on R,G,B,A bytes.
		private static void swapRedBlue(int[] pixels)
		{
			for (int i = 0; i < pixels.Length; i++)
			{
				uint c = (uint)pixels[i];
				pixels[i] = (int)((c & 0xFF00FF00) | ((c & 0xFF) << 16) | ((c >> 16) & 0xFF));
			}
		}
	}
}

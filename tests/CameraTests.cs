/*
 * Tests the native camera, the video recorder, the USB camera path through MiniMe, and chroma
 * keying. Some tests type host commands; others call the app's static helpers directly, reaching
 * non-public members through reflection. Each test instance points FSUtil.fullPath at a folder
 * unique to this run in its constructor, and restores and deletes it in Dispose. Tests that open
 * an activity call Leave in finally, so the next test starts with MainClass on top. FSUtil fields
 * a test changes are put back to fixed defaults in finally, because the app runs once and its
 * static state is shared by every test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Xunit;
using CamSize = Android.Hardware.Camera.Size;
using Color = System.Drawing.Color;
using SdBitmap = System.Drawing.Bitmap;
using Bitmap = Android.Graphics.Bitmap;

namespace Fish.Tests
{
	// Jobs 14-17: photo, video, USB camera, chroma key; then the rules they rest on.
	public class CameraTests : IDisposable
	{
		// Pictures go to a folder of this run's own (the default is shared by every app run here).
		static readonly string pictures = System.IO.Path.GetTempPath() + "t4pictures" + Guid.NewGuid().ToString("N") + "/";
		/// <summary>
		/// Field initializers run before the constructor body, so this holds the path in force
		/// before the constructor replaces it.
		/// </summary>
		readonly string oldFullPath = FSUtil.fullPath;

		public CameraTests()
		{
			FSUtil.fullPath = pictures;
		}

		public void Dispose()
		{
			FSUtil.fullPath = oldFullPath;
			// The folder is created only if a test saved a picture, so it may be missing. Deletion
			// is recursive.
			if (Directory.Exists(pictures))
				Directory.Delete(pictures, true);
		}

		static void Js(string func, string args = "[]", string expect = null)
		{
			App.Run("js {\"func\":\"" + func + "\",\"args\":" + args + "}", expect);
		}

		/// <summary>
		/// The format follows the path's ending: a name ending in "png" is saved as PNG, anything
		/// else (such as ".jpg") as JPEG.
		/// </summary>
		static void MakeImage(string path, int w, int h, Color c)
		{
			using (SdBitmap b = new SdBitmap(w, h)) {
				using (Graphics g = Graphics.FromImage(b))
					g.Clear(c);
				b.Save(path, path.EndsWith("png") ? ImageFormat.Png : ImageFormat.Jpeg);
			}
		}

		/// <summary>
		/// Returns "WxH", the form the expected sizes in the theories use.
		/// </summary>
		static string Dim(string path)
		{
			using (SdBitmap b = new SdBitmap(path))
				return b.Width + "x" + b.Height;
		}

		static void Open(string func, string activity)
		{
			// Waits for the "activity:" line, then lets pending UI work finish before checking
			// that the named activity is really on top.
			Js(func, "[]", "activity: " + activity);
			AndroidHost.Idle();
			Assert.Equal(activity, AndroidHost.CurrentActivity.GetType().Name);
		}

		// After a failed test: close what is still open, so the next test finds MainClass on top.
		internal static void Leave()
		{
			Activity a = AndroidHost.CurrentActivity;
			if (a is MainClass)
				return;
			// The recorder's camera is released before finishing, so that a later Camera.Open(0)
			// in another test can get it.
			if (a is VideoRecorder)
				((VideoRecorder)a).camera.Release();
			// Finish must run on the UI thread. The wait result is ignored because this is cleanup
			// only.
			AndroidHost.Invoke(() => a.Finish());
			AndroidHost.WaitFor(() => AndroidHost.CurrentActivity is MainClass);
		}

		static void AssertBackOnMain()
		{
			Assert.True(AndroidHost.WaitFor(() => AndroidHost.CurrentActivity is MainClass));
			Android.Hardware.Camera.Open(0).Release(); // the app let the camera go
		}

		// The picture size asked for (or the closest supported one), turned by the portrait camera,
		// then by finalImageRotate.
		[Theory]
		[InlineData(1280, 720, 0, "720x1280")]
		[InlineData(1280, 720, 90, "1280x720")]
		[InlineData(1000, 750, 0, "768x1024")]
		public void TakePictureWritesTheFileAndTellsThePage(int w, int h, int rotate, string stored)
		{
			// Worked cases. 1280x720 is taken portrait as 720x1280, and a rotation of 90 turns it
			// back to 1280x720. 1000x750 is not offered, so the closest size, 1024x768, is used
			// and stored as 768x1024.
			FSUtil.currentWidth = w; FSUtil.currentHeight = h;
			Js("FSUtil.finalImageRotate", "[" + rotate + "]");
			try {
				Open("startCamera", "NativeCamera");
				string told = App.Run("click BtnTakePicture", "page: pictureTaken(");
				Assert.Equal("page: pictureTaken(\"" + FSUtil.pictureFilePath + "\");", told);
				Assert.Equal(stored, Dim(FSUtil.pictureFilePath));
				AssertBackOnMain();
			} finally {
				Leave();
				// These are fixed defaults, not saved values, so a test that changed them
				// elsewhere is also reset.
				FSUtil.currentWidth = 1024; FSUtil.currentHeight = 768; FSUtil.finalImageRotate = 0;
			}
		}

		// The preview gets the preview size asked for, and a focus mode the camera has: the back
		// camera continuous-picture, the front one (auto and fixed only) auto.
		[Theory]
		[InlineData(false, "continuous-picture")]
		[InlineData(true, "auto")]
		public void PreviewGetsItsSizeAndASupportedFocusMode(bool front, string focus)
		{
			FSUtil.previewWidth = 1280; FSUtil.previewHeight = 720; FSUtil.useFrontCamera = front;
			try {
				Open("startCamera", "NativeCamera");
				// The parameters are read back from the camera held by NativeCamera's static
				// preview, which is the one the activity set up.
				Android.Hardware.Camera.Parameters p = NativeCamera.mPreview.mCamera.GetParameters();
				Assert.Equal("1280x720", p.PreviewSize.ToString());
				Assert.Equal(focus, p.FocusMode);
			} finally {
				Leave();
				FSUtil.previewWidth = 640; FSUtil.previewHeight = 480; FSUtil.useFrontCamera = false;
			}
		}

		[Fact]
		public void ThreeBackPressesCancelTheCameraAndRestart()
		{
			try {
				Open("startCamera", "NativeCamera");
				App.Run("key back");
				App.Run("key back");
				Assert.IsType<NativeCamera>(AndroidHost.CurrentActivity);
				Assert.NotNull(App.Run("key back", "load: file://"));
				AssertBackOnMain();
				Assert.Equal(0, FSUtil.backCount);
				Assert.False(File.Exists(FSUtil.pictureFilePath));
			} finally {
				Leave();
				FSUtil.backCount = 0;
			}
		}

		// Job 14's custom images and job 17: the picture is keyed with the overlay at its size.
		[Fact]
		public void CustomButtonTakesAPictureKeyedWithTheOverlay()
		{
			string root = FSUtil.files.DefaultRoot;
			// The images are written into DefaultRoot because the FSUtil settings below name them
			// relative to that folder.
			MakeImage(root + "t4button.png", 60, 40, Color.Blue);
			MakeImage(root + "t4overlay.png", 300, 400, Color.Red);
			Js("FSUtil.cameraButtonDefaultImage", "[\"t4button.png\"]");
			Js("FSUtil.cameraOverlayDefaultImage", "[\"t4overlay.png\"]");
			Js("FSUtil.useCameraOverlay", "[true]");
			try {
				Open("startCamera", "NativeCamera");
				ImageButton button = AndroidHost.CurrentActivity.FindViewById<ImageButton>(Resource.Id.BtnTakePicture);
				// A 60x40 button image is expected to give a layout width of 40 and a height of
				// 60.
				Assert.Equal(new[] { 40, 60 }, new[] { button.LayoutParameters.Width, button.LayoutParameters.Height });
				Assert.Equal(ViewStates.Visible, AndroidHost.CurrentActivity.FindViewById(Resource.Id.overlayImg).Visibility);
				Assert.NotNull(App.Run("click BtnTakePicture", "page: pictureTaken("));
				// The stored picture takes the overlay's 300x400 size, not the camera's picture
				// size.
				using (SdBitmap b = new SdBitmap(FSUtil.pictureFilePath)) {
					Assert.Equal(new Size(300, 400), b.Size);
					Assert.True(b.GetPixel(10, 390).R > 240 && b.GetPixel(10, 390).G < 20); // green -> overlay
					Assert.True(b.GetPixel(150, 200).R > 180 && b.GetPixel(150, 200).G > 110); // person kept
					Assert.True(b.GetPixel(290, 10).B > 240 && b.GetPixel(290, 10).R < 20); // blue mark kept
				}
				AssertBackOnMain();
			} finally {
				Leave();
				FSUtil.cameraButtonDefaultImage = FSUtil.cameraOverlayDefaultImage = "";
				FSUtil.useCameraOverlay = false;
				File.Delete(root + "t4button.png");
				File.Delete(root + "t4overlay.png");
			}
		}

		[Fact]
		public void TwoClicksRecordAVideo()
		{
			try {
				Open("startVideo", "VideoRecorder");
				// The first click starts recording and the second stops it. Only the second is
				// expected to tell the page.
				App.Run("click BtnTakePicture");
				string told = App.Run("click BtnTakePicture", "page: videoTaken(");
				Assert.Equal("page: videoTaken(\"" + FSUtil.pictureFilePath + "\");", told);
				Assert.True(new FileInfo(FSUtil.pictureFilePath).Length > 0);
				AssertBackOnMain();
			} finally {
				Leave();
			}
		}

		// The recording cannot open its file, so it cannot start: videoTaken false -> restart.
		[Fact]
		public void AFailedRecordingRestarts()
		{
			try {
				Open("startVideo", "VideoRecorder");
				// The folder "missing" does not exist, so the recorder cannot open its output
				// file.
				Js("FSUtil.newPictureName", "[\"missing/v.mp4\"]");
				int from = AndroidHost.OutputCount;
				Assert.NotNull(App.Run("click BtnTakePicture", "load: file://"));
				AssertBackOnMain();
				// No videoTaken line may have been printed since the failed click. Only the
				// restart load is allowed.
				Assert.DoesNotContain(AndroidHost.OutputSince(from), l => l.Contains("videoTaken"));
			} finally {
				Leave();
				FSUtil.newPictureName = "";
			}
		}

		// Back leaves the video screen with no result: a restart; leaving it, recording or not, lets
		// the camera go.
		[Fact]
		public void LeavingTheVideoScreenRestartsAndFreesTheCamera()
		{
			try {
				Open("startVideo", "VideoRecorder");
				// The first round presses back before recording. The second presses back while
				// recording. Both must end on MainClass with camera 0 free.
				Assert.NotNull(App.Run("key back", "load: file://"));
				AssertBackOnMain();
				Open("startVideo", "VideoRecorder");
				App.Run("click BtnTakePicture");
				App.Run("key back");
				AssertBackOnMain();
			} finally {
				Leave();
			}
		}

		// Job 16: MiniMe's receiver gives MainClass the camera; the server timer fetches its newest
		// picture (2592x1944: sample size 4 from the table, then turned 90 degrees).
		[Fact]
		public void UsbCameraNewestPictureIsFetchedByTheTimer()
		{
			string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "t4cam" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			MakeImage(folder + "/a.jpg", 1024, 768, Color.Red);
			MakeImage(folder + "/b.jpg", 2592, 1944, Color.Green);
			// a.jpg is dated a minute back, so b.jpg (2592x1944, green) is the newest picture and
			// the one the timer must fetch.
			File.SetLastWriteTimeUtc(folder + "/a.jpg", DateTime.UtcNow.AddMinutes(-1));
			try {
				// Loading "minime" is what sets up internalMiniMe. MiniMe's receiver is needed
				// before the USB camera can be attached.
				Js("loadApk", "[\"minime\"]");
				Assert.NotNull(MainClass.internalMiniMe);
				Assert.NotNull(App.Run("usb attach camera " + folder, "usb: permission granted"));
				Assert.True(AndroidHost.WaitFor(() => MainClass.cameraDevice != null));
				// The timers run only with a HostUrl, read from the configuration on every checkin.
				File.WriteAllText(FSUtil.files.FishRoot + "initContext.json", "{\"HostUrl\": \"http://127.0.0.1:9/\"}");
				Js("FSApplication.refresh");
				Js("FSUtil.finalImageRotate", "[90]");
				// Worked: the table gives sample size 4 for 2592x1944, which decodes to 648x486;
				// turning 90 degrees gives 486x648.
				Assert.NotNull(App.Run("js {\"func\":\"FSRemote.needExternalPhoto\",\"args\":[true]}", "page: pictureTaken("));
				Assert.Equal("486x648", Dim(FSUtil.pictureFilePath));

				Js("FSUtil.remoteVideo", "[true]");
				Assert.NotNull(App.Run("js {\"func\":\"FSRemote.needExternalPhoto\",\"args\":[true]}", "page: videoTaken("));
				// With remoteVideo set, the newest file is copied byte for byte, without sampling
				// or turning, and reported as videoTaken.
				Assert.Equal(File.ReadAllBytes(folder + "/b.jpg"), File.ReadAllBytes(FSUtil.pictureFilePath));

				App.Run("usb detach camera");
				Js("FSUtil.remoteVideo", "[false]");
				// With the camera detached there is nothing to fetch, so the request ends in a
				// restart load.
				Assert.NotNull(App.Run("js {\"func\":\"FSRemote.needExternalPhoto\",\"args\":[true]}", "load: file://"));
			} finally {
				// The configuration is removed and refreshed first, so the timers stop needing a
				// HostUrl. The camera is detached only if the host still has one.
				File.Delete(FSUtil.files.FishRoot + "initContext.json");
				FSApplication.GetInstance().refresh();
				if (Host.Devices.Camera != null)
					App.Run("usb detach camera");
				MainClass.cameraDevice = null;
				FSUtil.remoteVideo = false;
				FSUtil.finalImageRotate = 0;
				Directory.Delete(folder, true);
			}
		}

		[Theory]
		[InlineData(4000, 3000, 1000, 750, 4)]
		[InlineData(2592, 1944, 800, 600, 4)]
		[InlineData(3000, 4000, 1000, 750, 3)] // portrait: the width decides
		[InlineData(1100, 700, 1024, 768, 1)]  // landscape: only the height counts
		[InlineData(800, 600, 1024, 768, 1)]
		public void InSampleSize(int w, int h, int reqW, int reqH, int expected)
		{
			// Only the decoded sizes are filled in. No image data is needed for the calculation.
			BitmapFactory.Options o = new BitmapFactory.Options { OutWidth = w, OutHeight = h };
			// Worked: 4000x3000 for 1000x750 gives 3000/750 = 4. For portrait 3000x4000, 3000/1000
			// = 3. For 1100x700 the height, 700, is already under 768, so the size is 1.
			Assert.Equal(expected, MainClass.CalculateInSampleSize(o, reqW, reqH));
		}

		// A USB camera picture: table sizes, else CalculateInSampleSize (rounded down to a power
		// of 2 by the decoder); the native camera's picture is not sampled; 0 leaves the file.
		[Theory]
		[InlineData(2592, 1944, false, 90, "486x648")]
		[InlineData(1024, 768, false, 270, "384x512")]
		[InlineData(2304, 1728, false, 90, "864x1152")]
		[InlineData(1024, 768, true, 90, "768x1024")]
		[InlineData(1024, 768, false, 0, "1024x768")]
		public void ProcessRotateImageSamplesAndTurns(int w, int h, bool native, int rotate, string stored)
		{
			string path = System.IO.Path.GetTempPath() + "t4rotate.jpg";
			MakeImage(path, w, h, Color.Gray);
			string oldPath = FSUtil.pictureFilePath;
			FSUtil.pictureFilePath = path; FSUtil.usingNativeCamera = native; FSUtil.finalImageRotate = rotate;
			try {
				// processRotateImage returns true only when there is a nonzero rotation to apply.
				Assert.Equal(rotate != 0, MainClass.processRotateImage(path));
				// Worked: 1024x768 has table size 2, giving 512x384, turned 270 to 384x512.
				// 2304x1728 halves to 1152x864 and turns to 864x1152. The native 1024x768 is only
				// turned, to 768x1024.
				Assert.Equal(stored, Dim(path));
			} finally {
				FSUtil.pictureFilePath = oldPath; FSUtil.usingNativeCamera = false; FSUtil.finalImageRotate = 0;
				File.Delete(path);
			}
		}

		[Fact]
		public void SampleSizeTable()
		{
			Dictionary<string, int> t = MainClass.sampleSizeArray();
			Assert.Equal(2, t["1024x768"]);
			Assert.Equal(4, t["2592x1944"]);
			Assert.Equal(6, t["3960x2640"]);
			// Keys are landscape "WxH" only, so a portrait size finds no entry.
			Assert.False(t.ContainsKey("768x1024"));
		}

		static CamSize[] Sizes(params int[] wh)
		{
			// Reads the flat list as width/height pairs: {640,480,1280,720} gives 640x480 and
			// 1280x720.
			return Enumerable.Range(0, wh.Length / 2).Select(i => new CamSize(wh[2 * i], wh[2 * i + 1])).ToArray();
		}

		static string Optimal(object owner, int[] sizes, int w, int h)
		{
			// The method is a non-public instance method, so it is reached by reflection. For a
			// null list, "" + null gives "", which is what the null case expects.
			MethodInfo m = owner.GetType().GetMethod("GetOptimalPreviewSize", BindingFlags.NonPublic | BindingFlags.Instance);
			return "" + m.Invoke(owner, new object[] { sizes == null ? null : Sizes(sizes), w, h });
		}

		[Theory]
		[InlineData(new[] { 640, 480, 800, 480, 1280, 720 }, 800, 480, "800x480", "800x480")] // ratio first
		[InlineData(new[] { 640, 480, 1280, 720 }, 480, 800, "1280x720", "1280x720")] // no ratio: nearest height
		[InlineData(new[] { 1240, 720, 1200, 720 }, 1200, 720, "1240x720", "1200x720")] // video prefers exact
		[InlineData(new[] { 2560, 1440, 1280, 720 }, 2560, 1440, "2560x1440", "1280x720")] // video: < 2000 wide
		[InlineData(null, 800, 480, "", "")]
		public void OptimalPreviewSize(int[] sizes, int w, int h, string preview, string video)
		{
			Assert.Equal(preview, Optimal(new Preview(MainClass.Instance), sizes, w, h));
			// The same list goes to Preview and to VideoRecorder. The video choice differs only
			// where the cases mark it: an exact match is preferred, and sizes 2000 or more wide
			// are excluded.
			Assert.Equal(video, Optimal(new VideoRecorder(), sizes, w, h));
		}

		[Theory]
		[InlineData(1000, 480, 100, 0, 900, 480)]
		[InlineData(800, 800, 0, 160, 800, 640)]
		public void PreviewLayoutCentresTheSurface(int r, int b, int cl, int ct, int cr, int cb)
		{
			// mPreviewSize is a private static field shared by every Preview. It is set to 800x480
			// for the layout and restored in finally.
			FieldInfo size = typeof(Preview).GetField("mPreviewSize", BindingFlags.NonPublic | BindingFlags.Static);
			object old = size.GetValue(null);
			size.SetValue(null, new CamSize(800, 480));
			try {
				Preview p = new Preview(MainClass.Instance);
				typeof(Preview).GetMethod("OnLayout", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(p, new object[] { true, 0, 0, r, b });
				View child = p.GetChildAt(0);
				// Worked: in 1000x480, the 800-wide surface is centred with 100 spare on each
				// side, giving 100..900. In 800x800, the 480-high surface leaves 320, so it spans
				// 160..640.
				Assert.Equal(new[] { cl, ct, cr, cb }, new[] { child.Left, child.Top, child.Right, child.Bottom });
			} finally {
				size.SetValue(null, old);
			}
		}

		[Fact]
		public void ConvertArrayPacksThreeLowBytes()
		{
			// Each int yields its three low bytes, lowest first, and drops the top byte.
			// 0x00112233 gives 33 22 11, and -1 gives FF FF FF.
			Assert.Equal(new byte[] { 0x33, 0x22, 0x11, 0xFF, 0xFF, 0xFF }, Preview.convertArray(new[] { 0x00112233, -1 }));
		}

		[Theory]
		[InlineData(0, 177, 64)]
		[InlineData(255, 0, 0)]
		[InlineData(200, 30, 220)]
		[InlineData(10, 20, 30)]
		[InlineData(128, 128, 128)]
		[InlineData(0, 0, 0)]
		public unsafe void HsvRoundTrip(int r, int g, int b)
		{
			// Four floats per colour, with alpha at index 3. The round trip must return each
			// channel, alpha included, within 0.002.
			float* rgb = stackalloc float[4], hsv = stackalloc float[4], back = stackalloc float[4];
			rgb[0] = r / 255f; rgb[1] = g / 255f; rgb[2] = b / 255f; rgb[3] = 1;
			ChromaKey k = ChromaKey.GetInstance();
			k.RGB_to_HSV(rgb, hsv);
			k.HSV_to_RGB(hsv, back);
			for (int i = 0; i < 4; i++)
				Assert.InRange(back[i], rgb[i] - 0.002f, rgb[i] + 0.002f);
			// Worked: for (0,177,64) the hue is 60 x (2 + 64/177), about 141.7 degrees.
			if (g == 177)
				Assert.InRange(hsv[0] * 360, 141f, 142f);
		}

		// Green within 120 +-30 degrees, saturation >= 0.2, value 0.35..0.95 is keyed.
		[Theory]
		[InlineData(0, 177, 64, true)]
		[InlineData(100, 230, 0, true)]   // hue 94
		[InlineData(230, 230, 0, false)]  // hue 60
		[InlineData(0, 255, 0, false)]    // value 1 > 0.95
		[InlineData(0, 60, 20, false)]    // value 0.24 < 0.35
		[InlineData(200, 230, 200, false)] // saturation 0.13
		public unsafe void ProcessKeysOnlyTheGreenScreen(int r, int g, int b, bool keyed)
		{
			byte[] px = { (byte)r, (byte)g, (byte)b, 255 };
			byte[] over = { 1, 2, 3, 4 };
			byte[] withOverlay = (byte[])px.Clone();
			fixed (byte* p = px, o = over, w = withOverlay) {
				// Each buffer is one RGBA pixel. chroma only zeroes alpha when the pixel is keyed.
				// chromaWithOverlay replaces all four bytes with the overlay's bytes.
				ChromaKey.GetInstance().chroma(1, 1, p);
				ChromaKey.GetInstance().chromaWithOverlay(1, 1, w, o);
			}
			// Worked: (100,230,0) has hue 60 x (2 - 100/230), about 94, saturation 1 and value
			// 0.9, so it is keyed. Unkeyed pixels keep alpha 255.
			Assert.Equal(new byte[] { (byte)r, (byte)g, (byte)b, (byte)(keyed ? 0 : 255) }, px);
			Assert.Equal(keyed ? over : new byte[] { (byte)r, (byte)g, (byte)b, 255 }, withOverlay);
		}

		[Fact]
		public void BitmapToFileAndScaledBytes()
		{
			string oldPath = FSUtil.pictureFilePath;
			string png = System.IO.Path.GetTempPath() + "t4.png", jpg = System.IO.Path.GetTempPath() + "t4.jpg";
			MakeImage(png, 40, 30, Color.Red);
			try {
				FSUtil.pictureFilePath = png;
				// scaledBitmapToByteArray reads the picture at FSUtil.pictureFilePath. The result
				// must be a JPEG (FF D8 start) decoding to 20x10.
				byte[] scaled = MainClass.scaledBitmapToByteArray(20, 10);
				Bitmap small = BitmapFactory.DecodeByteArray(scaled, 0, scaled.Length);
				Assert.Equal(new[] { 0xFF, 0xD8, 20, 10 }, new[] { scaled[0], scaled[1], small.Width, small.Height });
				MainClass.bitmapToFile(small);
				Assert.Equal(0x89, File.ReadAllBytes(png)[0]); // "png" in the path: PNG
				FSUtil.pictureFilePath = jpg;
				MainClass.bitmapToFile(small);
				// The same bitmap written to a path without "png" comes out as JPEG, which starts
				// with 0xFF. The PNG above starts with 0x89.
				Assert.Equal(0xFF, File.ReadAllBytes(jpg)[0]);
			} finally {
				FSUtil.pictureFilePath = oldPath;
				File.Delete(png);
				File.Delete(jpg);
			}
		}
	}
}

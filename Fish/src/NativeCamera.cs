/*
 * Camera activity that shows a live preview under a shutter button, takes one still picture and
 * writes its JPEG bytes to FSUtil.fullPath plus FSUtil.newPictureName. OnCreate builds the layout
 * and records itself in FSUtil and MainClass. OnResume opens the camera and starts the preview,
 * and OnPause releases it again. A tap disables the button and calls takePic, whose callback
 * OnPictureTaken writes the file and finishes. Every exit sets result Canceled and reports the
 * outcome in the "pictureTaken" extra, which callers must read instead of the result code.
 */
using System;
using System.IO;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Hardware;
using Android.Media;
using Android.Graphics;
using Android.Graphics.Drawables;

using Android.Views.Animations;
using Android.Animation;

namespace Fish
{
    public class NativeCamera : Activity, Android.Hardware.Camera.IShutterCallback, Android.Hardware.Camera.IPictureCallback
    {
        public static Preview mPreview;
        Android.Hardware.Camera mCamera;

        public bool inZoom = false;
        public int numZoom = 0;


		public static LayoutInflater controlInflater;
		public static Display dsp;
        protected override void OnCreate (Bundle bundle)
        {
			base.OnCreate (bundle);
			// Other code reaches this activity through these static references.
			FSUtil.cameraActivityInstance = this;
			MainClass.cameraInstance = this;
			mPreview = new Preview (this);
			mPreview.AlwaysDrawnWithCacheEnabled = true;

			this.SetContentView(Resource.Layout.NativeCamera);

			FrameLayout l = (FrameLayout)FindViewById (Resource.Id.preview);
			l.AddView (mPreview);

			this.Window.AddFlags (Android.Views.WindowManagerFlags.KeepScreenOn);


			dsp = WindowManager.DefaultDisplay;
			global::Android.Util.Log.Info ("screenSize", dsp.Width + "x" + dsp.Height);

			controlInflater = LayoutInflater.From(this.BaseContext);

			// The button layout is added as a second content view filling the screen, so it sits
			// on top of the preview frame.
			View overlay = controlInflater.Inflate(Resource.Layout.buttons, null);

			RelativeLayout.LayoutParams parms = new RelativeLayout.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);

			this.AddContentView (overlay, parms);



			ImageButton b = FindViewById<ImageButton> (Resource.Id.BtnTakePicture);
			RelativeLayout.LayoutParams layoutParams = new RelativeLayout.LayoutParams(b.LayoutParameters);
			layoutParams.Width = RelativeLayout.LayoutParams.WrapContent;
			layoutParams.Height = RelativeLayout.LayoutParams.WrapContent;

			// Portrait places the button at the right edge and centred; any other orientation
			// centres it along the bottom.
			if (FSUtil.orientation == Android.Content.Res.Orientation.Portrait)
			{
				layoutParams.AddRule(LayoutRules.AlignParentRight);
				layoutParams.AddRule(LayoutRules.CenterInParent);
			}
			else
			{
				layoutParams.AddRule(LayoutRules.AlignParentBottom);
				layoutParams.AddRule(LayoutRules.CenterHorizontal);
			}

			b.LayoutParameters = layoutParams;

			// An empty string means keep the layout's own button image.
			if (FSUtil.cameraButtonDefaultImage != "")
				setButtonImage (FSUtil.cameraButtonDefaultImage);
			setupButtonClick ();

			if (FSUtil.cameraOverlayDefaultImage != "" && FSUtil.useCameraOverlay)
				setOverlayImage (FSUtil.cameraOverlayDefaultImage);


        }
        public void OnShutter()
        {}





		public  void setupButtonClick()
        {
            try
            {
				ImageButton takePictureButton = (ImageButton)FindViewById (Resource.Id.BtnTakePicture);
				// The button is made unclickable at once so a second tap cannot start another
				// capture while one is running; takePic re-enables it when the capture cannot
				// start.
				takePictureButton.Click += delegate {
						takePictureButton.Clickable = false;
						takePic();
					};
            }
            catch
            {
			}
        }
		public void setButtonImage(string buttonPath)
		{
			// The image is looked for under FSUtil.files.DefaultRoot first and then among the app
			// assets under "common/"; Assets.Open throws when the asset is missing as well.
			Bitmap ImageBitmap = BitmapFactory.DecodeFile(FSUtil.files.DefaultRoot+buttonPath);
			if (ImageBitmap == null)
				using (Stream asset = Assets.Open ("common/" + buttonPath))
					ImageBitmap = BitmapFactory.DecodeStream (asset);

			if (ImageBitmap == null) {
				FSUtil.FSLog ("setButtonImage error opening", buttonPath);
				return;
			}

			Matrix matrix = new Matrix();


			// Outside landscape the bitmap is turned 90 degrees counter-clockwise, which swaps its
			// width and height, so the button is sized from the turned bitmap.
			if (FSUtil.orientation != Android.Content.Res.Orientation.Landscape)
			{
				matrix.PostRotate(-90);
				ImageBitmap = Bitmap.CreateBitmap(ImageBitmap, 0, 0,
						  ImageBitmap.Width, ImageBitmap.Height,
						  matrix, true);
			}

			ImageButton cameraButton= (ImageButton)FindViewById (Resource.Id.BtnTakePicture);
			cameraButton.SetImageBitmap(ImageBitmap);
			cameraButton.DrawingCacheEnabled = true;
			cameraButton.LayoutParameters.Width = ImageBitmap.Width;
			cameraButton.LayoutParameters.Height = ImageBitmap.Height;
		}
		/// <summary>
		/// Loads the image the same way as setButtonImage and shows it in the overlay view, which
		/// starts hidden until this makes it visible.
		/// </summary>
		public void setOverlayImage(string buttonPath)
		{
			

			Bitmap ImageBitmap = BitmapFactory.DecodeFile(FSUtil.files.DefaultRoot+buttonPath);
			if (ImageBitmap == null)
				using (Stream asset = Assets.Open ("common/" + buttonPath))
					ImageBitmap = BitmapFactory.DecodeStream (asset);

			if (ImageBitmap == null) {
				FSUtil.FSLog ("setButtonImage error opening", buttonPath);

				return;

			}

			Matrix matrix = new Matrix();


			if (FSUtil.orientation != Android.Content.Res.Orientation.Landscape)
			{
				matrix.PostRotate(-90);
				ImageBitmap = Bitmap.CreateBitmap(ImageBitmap, 0, 0,
					ImageBitmap.Width, ImageBitmap.Height,
					matrix, true);
			}

			ImageView overlayImg = (ImageView)FindViewById (Resource.Id.overlayImg);
			overlayImg.Visibility = Android.Views.ViewStates.Visible;
			overlayImg.SetImageBitmap(ImageBitmap);
			overlayImg.DrawingCacheEnabled = true;
		}
		public void takePic(){
			// A capture that cannot start leaves the button ready for another try.
			ImageButton takePictureButton = (ImageButton)FindViewById (Resource.Id.BtnTakePicture);
			if (mCamera == null) {
				takePictureButton.Clickable = true;
				return;
			}

			// In portrait the saved picture's rotation is 180 on the "grouper" device, 270 for the
			// front camera and 90 otherwise; in landscape the camera's current rotation is kept.
			var device_model = Build.Device;
			var isNexus7 = false;
			if (device_model == "grouper")
				isNexus7 = true;
			Android.Hardware.Camera.Parameters parm = mCamera.GetParameters ();
			FSUtil.FSLog ("orientation", FSUtil.orientation.ToString ());
			if (FSUtil.orientation == Android.Content.Res.Orientation.Portrait) {
				if (isNexus7)
					parm.SetRotation (180);
				else if (FSUtil.useFrontCamera)
					parm.SetRotation (270);
				else
					parm.SetRotation (90);
			}
	
			mCamera.SetParameters (parm);

			try {
				// This activity is both the shutter callback and the JPEG callback; no raw image
				// is asked for.
				mCamera.TakePicture (this, null, this);
			} catch (Exception e) {
				FSUtil.FSLog ("takePic error", e.ToString ());
				takePictureButton.Clickable = true;
			}
		}
	
		/// <summary>
		/// The activity finishes with the "pictureTaken" extra: true after a successful write, false
		/// on a failure.
		/// </summary>
		public void OnPictureTaken(byte[] data, Android.Hardware.Camera camera)
		{
			// The file name is joined to this path as plain text, so fullPath must end with a
			// directory separator.
			string path = FSUtil.fullPath;


			Java.IO.FileOutputStream outStream = null;
			var intent = new Intent();
			if(data != null)
			{
				try
				{
					if (!Directory.Exists(path))
						Directory.CreateDirectory(path);

					string camFile = path + FSUtil.newPictureName;

					outStream = new Java.IO.FileOutputStream(camFile);
					// The stream is closed even when Write throws; that exception then reaches the
					// catches below and the result reports false.
					try {
						outStream.Write(data);
					} finally {
						outStream.Close();
					}
					intent.PutExtra("pictureTaken", true);
				}
				catch(Java.IO.FileNotFoundException e)
				{
					Android.Util.Log.Debug("SIMPLECAMERA", e.Message);
					intent.PutExtra("pictureTaken", false);
				}
				catch(Java.IO.IOException e)
				{
					Android.Util.Log.Debug("SIMPLECAMERA", e.Message);
					intent.PutExtra("pictureTaken", false);
				}
			}
			else
			{
				intent.PutExtra("pictureTaken", false);
			}
			// Finishing after one picture means the activity never takes a second shot.
			this.SetResult(Android.App.Result.Canceled, intent);
			this.Finish();
		}
		
		protected override void OnResume()
		{
			base.OnResume();
			try
			{
				int numberOfCameras = Android.Hardware.Camera.NumberOfCameras;
				FSUtil.FSLog ("onResume numberOfCameras",numberOfCameras.ToString());
				FSUtil.FSLog ("nativeCamera useFrontCamera", FSUtil.useFrontCamera.ToString ());
				if (mCamera == null) {
					// Index 1 is used for the front camera only when there is more than one
					// camera; otherwise Open() picks the default back camera, which can be null
					// when the device has none.
					if (FSUtil.useFrontCamera && numberOfCameras > 1)
						mCamera = Android.Hardware.Camera.Open (1);
					else
						mCamera = Android.Hardware.Camera.Open ();
					
					//always open back camera even when there's a exception working with the front camera
					if (mCamera == null)
						mCamera = Android.Hardware.Camera.Open (0);

					FSUtil.FSLog ("mCamera", mCamera.ToString ());
					// The preview is given the camera before preview starts, and OnPause takes it
					// back with SetCamera(null).
					mPreview.SetCamera (mCamera);
					mCamera.StartPreview ();

				}
			}catch(Exception e)
			{
				//handle camera error here
				FSUtil.FSLog ("onResume error", e.ToString ());
				// Any failure to open or start the camera closes the activity with pictureTaken
				// false.
				Intent intent = new Intent();
				intent.PutExtra("pictureTaken", false);
				this.SetResult(Android.App.Result.Canceled, intent);
				this.Finish();
			}

		}
		
		/// <summary>
		/// The camera is released on every pause so other apps can use it; setting mCamera to null
		/// makes the next OnResume open it again.
		/// </summary>
		protected override void OnPause()
		{
			base.OnPause();
			FSUtil.FSLog("onPause","");
			if (mCamera != null)
			{
				mCamera.StopPreview();
				mCamera.Release();
				mCamera = null;
				mPreview.SetCamera(null);
			}
		}

		/// <summary>
		/// Back presses add to the shared FSUtil.backCount, and the press that takes it above 2
		/// releases the camera and leaves; counting from 0 that is the third press. Returning true
		/// consumes every key, so Back never closes the activity by itself.
		/// </summary>
		public override bool OnKeyDown (Keycode keyCode, KeyEvent e)
		{
			if (keyCode == Keycode.Back) {
				FSUtil.backCount ++;
				if(FSUtil.backCount > 2){
					Intent intent = new Intent();
					mPreview.SetCamera(null);
					mCamera.StopPreview();
					mCamera.Release();
					mCamera = null;
					intent.PutExtra("pictureTaken", false);
					this.SetResult(Android.App.Result.Canceled, intent);
						FSUtil.backCount = 0;
					this.Finish();
				}
			}
			return true;
		}
	}
}

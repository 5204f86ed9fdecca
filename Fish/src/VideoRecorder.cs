/*
 * Camera activity that records one video with MediaRecorder to FSUtil.fullPath plus
 * FSUtil.newPictureName. OnCreate builds the layout and opens the camera. The surface callbacks
 * size and start the preview. One button starts recording and a second press stops it. Stopping,
 * or a failed start, releases the recorder and camera and finishes with the "videoTaken" extra
 * under result Canceled. running, camera and mediaRecorder are the state these steps share.
 */
using System;
using System.Collections.Generic;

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
	[Activity]
	public class VideoRecorder : Activity, ISurfaceHolderCallback
	{ 
		MediaRecorder mediaRecorder;
		SurfaceView sv;
		public bool running = false;

		/// <summary>
		/// Field initialisers run when the activity object is built, so these read FSUtil's sizes
		/// once: the wanted width is FSUtil's current height and the wanted height its current
		/// width.
		/// </summary>
		private int wantedWidth = FSUtil.currentHeight;
		private int wantedHeight = FSUtil.currentWidth;
		public Android.Hardware.Camera camera;
		
		/// <summary>
		/// Set while the preview is running, so SurfaceChanged knows to stop it before changing
		/// parameters.
		/// </summary>
		public  bool previewRunning = false;
		public static LayoutInflater controlInflater;

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);
			this.SetContentView(Resource.Layout.VideoRecorder);
			FSUtil.videoActivityInstance = this;

			controlInflater = LayoutInflater.From(this.BaseContext);

			View overlay = controlInflater.Inflate(Resource.Layout.buttons, null);

			RelativeLayout.LayoutParams parms = new RelativeLayout.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);

			this.AddContentView (overlay, parms);


			ImageButton b = FindViewById<ImageButton> (Resource.Id.BtnTakePicture);
			RelativeLayout.LayoutParams layoutParams = new RelativeLayout.LayoutParams(b.LayoutParameters);
			layoutParams.Width = RelativeLayout.LayoutParams.WrapContent;
			layoutParams.Height = RelativeLayout.LayoutParams.WrapContent;

			// The button always sits centred at the bottom, whatever the orientation.
			layoutParams.AddRule(LayoutRules.AlignParentBottom);
			layoutParams.AddRule(LayoutRules.CenterHorizontal);

			b.LayoutParameters = layoutParams;
			ImageButton btnTakePicture = FindViewById<ImageButton> (Resource.Id.BtnTakePicture);
			if (FSUtil.videoButtonDefaultImage != "")
				setButtonImage (FSUtil.videoButtonDefaultImage);
			btnTakePicture.Click += HandleBtnToggleClick;


			sv = FindViewById<SurfaceView> (Resource.Id.surfaceView);

		
		
			// The camera is opened here, once per activity, and released by stopVideo, or by
			// OnDestroy when the activity is left without one.
			camera = Android.Hardware.Camera.Open();

			ISurfaceHolder sh = sv.Holder;
			sh.AddCallback (this);
			sh.SetType (SurfaceType.PushBuffers);
		}
		protected override void OnDestroy ()
		{
			base.OnDestroy ();
			// Leaving without stopping a recording stops it; either way the camera is let go for
			// other apps.
			if (running)
				stopVideo ();
			camera.Release ();
		}

		/// <summary>
		/// One button toggles recording on and off; any exception is logged.
		/// </summary>
		void HandleBtnToggleClick (object sender, EventArgs e)
		{
			try{
			if (running) {
				stopVideo ();
			} else {
				
					startVideo ();

			}
			} catch (Exception ex) {
				FSUtil.FSLog ("videoRecorder toggle error", ex.ToString ());
			}
		}




		/// <summary>
		/// running is set first, so if startRecording fails its catch calls stopVideo, which clears
		/// running again and finishes the activity.
		/// </summary>
		public void startVideo()
		{
			FSUtil.FSLog ("startVideo", "");
			running = true;
			startRecording ();
		}
		/// <summary>
		/// On success the recorder is stopped and released, the camera stopped and released, and
		/// the result reports true. If any step throws, the catch releases the camera and reports
		/// false. Either way the activity finishes.
		/// </summary>
		public void stopVideo()
		{
			try{
				running = false;
			mediaRecorder.Stop ();
			mediaRecorder.Release ();
			camera.StopPreview ();
			camera.Release ();

				Intent intent = new Intent ();
				intent.PutExtra ("videoTaken",true);
				this.SetResult(Android.App.Result.Canceled, intent);
				this.Finish();
			}catch(Exception e){
				FSUtil.FSLog ("stopVideo error", e.ToString ());
				camera.StopPreview ();
				camera.Release ();
				Intent intent = new Intent ();
				intent.PutExtra ("videoTaken",false);
				this.SetResult(Android.App.Result.Canceled, intent);
				this.Finish();
			}
		}
		/// <summary>
		/// Loads from the files root or the "common/" assets like the photo activity, but uses an
		/// identity matrix, so the bitmap keeps its orientation and the button takes its size.
		/// </summary>
		public void setButtonImage(string buttonPath)
		{

			Bitmap ImageBitmap = BitmapFactory.DecodeFile(FSUtil.files.DefaultRoot+buttonPath);
			if (ImageBitmap == null)
				using (System.IO.Stream asset = Assets.Open ("common/" + buttonPath))
					ImageBitmap = BitmapFactory.DecodeStream (asset);

			Matrix matrix = new Matrix();
		 
			ImageBitmap = Bitmap.CreateBitmap(ImageBitmap, 0, 0,
									  ImageBitmap.Width, ImageBitmap.Height,
									  matrix, true);

			ImageButton cameraButton= (ImageButton)FindViewById (Resource.Id.BtnTakePicture);
			cameraButton.SetImageBitmap(ImageBitmap);
			cameraButton.LayoutParameters.Width = ImageBitmap.Width;
			cameraButton.LayoutParameters.Height = ImageBitmap.Height;

		}
		public void startRecording()
		{
			try{
				FSUtil.FSLog("start recording","width: "+wantedWidth+" height: "+wantedHeight);
				// These parameters are read before Unlock; the camera must be unlocked before
				// MediaRecorder.SetCamera can use it.
				Android.Hardware.Camera.Parameters paras = camera.GetParameters();

				try {
					
					// The FPS range is given in thousandths of a frame per second, so 30 becomes
					// 30000; the preview frame rate is in frames per second.
					int fr = (FSUtil.videoEncodingFrameRate*1000);
					paras.PreviewFrameRate = FSUtil.videoEncodingFrameRate;
					paras.SetPreviewFpsRange(fr,fr);
						camera.SetParameters(paras);
					}catch(Exception e){
						FSUtil.FSLog("videoRecorder setFrameRate error",e.ToString());
					}
					
				camera.Unlock();
				
				mediaRecorder = new MediaRecorder();
				mediaRecorder.SetCamera(camera);
					
				// The supported sizes come from parameters read before the frame rate was set,
				// which does not change them.
				var previewSizes = paras.SupportedPreviewSizes;
				Android.Hardware.Camera.Size optimalSize = GetOptimalPreviewSize(previewSizes, wantedWidth, wantedHeight);
				FSUtil.FSLog("wantedSize",wantedWidth+"x"+wantedHeight);
				FSUtil.FSLog("videoSize",optimalSize.Width+"x"+optimalSize.Height);
				// MediaRecorder requires this order: sources, then output format, then encoders,
				// sizes and rates, then output file and Prepare before Start; setting them out of
				// order throws.
				mediaRecorder.SetAudioSource(AudioSource.Camcorder);
				mediaRecorder.SetVideoSource(VideoSource.Camera);
				mediaRecorder.SetOutputFormat(OutputFormat.Mpeg4);
					
				mediaRecorder.SetAudioEncoder(AudioEncoder.Aac);
				// Audio is AAC at 96 kbps and 44.1 kHz.
				mediaRecorder.SetAudioEncodingBitRate(96000);
				mediaRecorder.SetAudioSamplingRate(44100);
					
					try{
						// SetVideoSize takes any size, and one the camera does not support only
						// fails at Start, so unless the wanted size is the closest supported
						// preview size, that size is used instead.
						if (optimalSize.Width != wantedWidth || optimalSize.Height != wantedHeight)
							throw new Java.Lang.Exception ("video size not supported");
						mediaRecorder.SetVideoSize(wantedWidth, wantedHeight);
						FSUtil.FSLog("wantedSize success","");
					}catch{
						mediaRecorder.SetVideoSize(optimalSize.Width, optimalSize.Height);
						FSUtil.FSLog("videoSize success","");
					}
					mediaRecorder.SetVideoEncodingBitRate(FSUtil.videoEncodingBitRate);
					mediaRecorder.SetVideoFrameRate(FSUtil.videoEncodingFrameRate);
				mediaRecorder.SetVideoEncoder(VideoEncoder.H264);
					
					CamcorderProfile.Get(Android.Media.CamcorderQuality.High);
					FSUtil.FSLog("videoRecorder",FSUtil.fullPath + FSUtil.newPictureName);
					mediaRecorder.SetOutputFile(FSUtil.fullPath + FSUtil.newPictureName);
					// The recorder draws its preview onto the same surface the camera preview
					// uses.
					mediaRecorder.SetPreviewDisplay(sv.Holder.Surface);
					mediaRecorder.Prepare();

					mediaRecorder.Start();
			}catch(Exception ex) {
					Android.Util.Log.Error("Record Video", ex.Message);
					// A recording that cannot start ends as a failed one: the recorder and the
					// camera are let go, and the page is told.
					if (mediaRecorder != null)
						mediaRecorder.Release ();
					stopVideo ();
			}
		}

		/// <summary>
		/// Picks a camera size near w by h. The first pass keeps sizes under 2000 pixels wide whose
		/// ratio is within 0.1 of w / h and takes the one with the nearest height, stopping early
		/// on an exact match. For 1280x720 with sizes 1920x1080, 1280x720 and 640x480: 1920x1080
		/// fits the ratio (height difference 360), then 1280x720 matches exactly and ends the
		/// search. A null list gives null.
		/// </summary>
		private Android.Hardware.Camera.Size GetOptimalPreviewSize (IList<Android.Hardware.Camera.Size> sizes, int w, int h) {
			double ASPECT_TOLERANCE = 0.1;
			double targetRatio = (double) w / h;
			if (sizes == null)
				return null;

			Android.Hardware.Camera.Size optimalSize = null;
			double minDiff = Double.MaxValue;

			int targetHeight = h;

		
			// Find size
			for (int i = 0; i < sizes.Count; i++) {
				Android.Hardware.Camera.Size size = sizes [i]; 
				// Sizes 2000 or more pixels wide are left out of the ratio search.
				if (size.Width >= 2000) {
					continue;
				}

				double ratio = (double) size.Width / size.Height;

				if (Math.Abs(ratio - targetRatio) > ASPECT_TOLERANCE) 
					continue;

				// The comparison is strict, so on equal height differences the earlier size in the
				// list is kept.
				if (Math.Abs (size.Height - targetHeight) < minDiff) {
					optimalSize = size;
					minDiff = Math.Abs (size.Height - targetHeight);
				}

				if (size.Width == w && size.Height == h) {
					optimalSize = size;
					break;
				}
			}

			// When no size fits the ratio, the nearest height wins regardless of ratio or width.
			if (optimalSize == null) {
				FSUtil.FSLog ("optimalSize","null");
				minDiff = Double.MaxValue;
				for (int i = 0; i < sizes.Count; i++) {
					Android.Hardware.Camera.Size size = sizes [i]; 
					if (Math.Abs (size.Height - targetHeight) < minDiff) {
						optimalSize = size;
						minDiff = Math.Abs (size.Height - targetHeight);
					}
				}
			}

			
			return optimalSize;
		}

		
		
		
		/// <summary>
		/// Runs when the surface gets its size. A running preview is stopped first, then the wanted
		/// preview size and the fixed frame rate are tried in separate blocks, so a rejected size
		/// does not stop the frame rate from being set. After that the holder is attached and the
		/// preview restarted.
		/// </summary>
		public void SurfaceChanged (ISurfaceHolder holder, Android.Graphics.Format format, int width, int height)
		{

			if (previewRunning) {
				camera.StopPreview ();
				previewRunning = false;
			}	

			Android.Hardware.Camera.Parameters para;
			try{
			para = camera.GetParameters();

				para.SetPreviewSize(wantedWidth, wantedHeight);
				camera.SetParameters(para);
			}catch(Exception e) {
				FSUtil.FSLog("surfaceChanged startingPreview error",e.ToString());
			}

			Android.Hardware.Camera.Parameters cp = camera.GetParameters();
			try {
				int fr = (FSUtil.videoEncodingFrameRate*1000);
				cp.PreviewFrameRate = FSUtil.videoEncodingFrameRate;
				cp.SetPreviewFpsRange(fr,fr);
				camera.SetParameters(cp);
			}catch(Exception e){
				FSUtil.FSLog("videoRecorder setFrameRate error",e.ToString());
			}
			
			camera.SetPreviewDisplay(holder);
			camera.StartPreview();
			previewRunning = true;
			
		}
		public void SurfaceCreated (ISurfaceHolder holder)
		{
		}
		/// <summary>
		/// Releases the recorder when the surface goes away; when no recording has started,
		/// mediaRecorder is still null and the resulting exception is only logged.
		/// </summary>
		public void SurfaceDestroyed (ISurfaceHolder holder)
		{
			try{
				
				mediaRecorder.Release();
			}catch(Exception e){
				FSUtil.FSLog("videoRecorder surfacedestroyed error",e.ToString());
			}
		}
	}
}

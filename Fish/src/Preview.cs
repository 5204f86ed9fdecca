/*
 * Hosts a camera preview in a ViewGroup that wraps one SurfaceView, sizing and centering it and
 * configuring the Android camera as the surface changes. SetCamera or SwitchCamera hand over a
 * camera and its supported preview sizes. OnMeasure forces a landscape measure and picks
 * mPreviewSize through GetOptimalPreviewSize, and OnLayout letterboxes the SurfaceView to that
 * size's aspect ratio. The surface callbacks attach the camera on creation and stop and release it
 * on destruction. On a change they choose picture and preview sizes, JPEG quality, flash and focus
 * from the camera's supported values, then restart the preview. Static helpers convert raw data
 * and save a bitmap as JPEG.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using Android.Hardware;

namespace Fish
{
    /// <summary>
    /// Registers itself as the holder's callback, so the three Surface methods below run as the
    /// surface is created, changed and destroyed.
    /// </summary>
    public class Preview : ViewGroup, ISurfaceHolderCallback
    {
        const string TAG = "Preview";

        SurfaceView mSurfaceView;
        ISurfaceHolder mHolder;
        /// <summary>
        /// Static, so one chosen size is shared by every Preview instance. OnMeasure and
        /// SurfaceChanged write it, OnLayout and SwitchCamera read it, and it stays null until a
        /// writer has run with supported sizes available.
        /// </summary>
        static Android.Hardware.Camera.Size mPreviewSize;
        /// <summary>
        /// Filled by SetCamera; while it is null, OnMeasure skips choosing a preview size.
        /// </summary>
        IList<Android.Hardware.Camera.Size> mSupportedPreviewSizes;
        public Camera mCamera;

        public static int numFrames = 0;

        public Preview(Context context)
            : base(context)
        {
            mSurfaceView = new SurfaceView(context);
            AddView(mSurfaceView);

            // Install a SurfaceHolder.Callback so we get notified when the
            // underlying surface is created and destroyed.
            mHolder = mSurfaceView.Holder;
            mHolder.AddCallback(this);
            // PushBuffers is the surface type that camera previews needed on older Android
            // versions; newer versions ignore this setting.
            mHolder.SetType(SurfaceType.PushBuffers);
        }

        /// <summary>
        /// A null camera is stored but leaves the supported sizes and layout untouched. Otherwise
        /// the sizes are read once and a relayout is requested, so OnMeasure can pick a preview
        /// size from them.
        /// </summary>
        public void SetCamera(Camera camera)
        {
            mCamera = camera;
            if (mCamera != null)
            {
                mSupportedPreviewSizes = mCamera.GetParameters().SupportedPreviewSizes;
                RequestLayout();
            }
        }

        /// <summary>
        /// Swaps in a camera while the surface already exists, so SurfaceCreated will not run again
        /// to attach it. It reuses mPreviewSize from an earlier measure or SurfaceChanged, so that
        /// field must be non-null here. It does not start the preview.
        /// </summary>
        public void SwitchCamera(Camera camera)
        {
            SetCamera(camera);
            try
            {
                camera.SetPreviewDisplay(mHolder);
            }
            catch (Java.IO.IOException exception)
            {
                Log.Error(TAG, "IOException caused by SetPreviewDisplay()", exception);
            }
            Android.Hardware.Camera.Parameters parameters = camera.GetParameters();
            parameters.SetPreviewSize(mPreviewSize.Width, mPreviewSize.Height);
            RequestLayout();

            camera.SetParameters(parameters);
        }

        /// <summary>
        /// Among sizes whose width/height ratio lies within 0.1 of w/h, picks the one whose height
        /// is nearest h. When none qualifies, it falls back to the nearest height over all sizes,
        /// and a null or empty list gives null. Ties keep the earlier entry because the comparison
        /// is strict. Example: w=1920, h=1080 (ratio 1.78) over 640x480, 1280x720 and 1920x1080
        /// skips 640x480 (ratio 1.33), takes 1280x720 (diff 360), then replaces it with 1920x1080
        /// (diff 0).
        /// </summary>
        Android.Hardware.Camera.Size GetOptimalPreviewSize(IList<Android.Hardware.Camera.Size> sizes, int w, int h)
        {
            double ASPECT_TOLERANCE = 0.1;
            // Computed before the null check. With h of 0 the double division gives infinity, so
            // no size passes the ratio test and the fallback loop decides.
            double targetRatio = (double)w / h;
            if (sizes == null) return null;
            Android.Hardware.Camera.Size optimalSize = null;
            double minDiff = Double.MaxValue;

            int targetHeight = h;

            // Try to find an size match aspect ratio and size
            foreach (Android.Hardware.Camera.Size size in sizes)
            {
                double ratio = (double)size.Width / size.Height;
                if (Math.Abs(ratio - targetRatio) > ASPECT_TOLERANCE) continue;
                if (Math.Abs(size.Height - targetHeight) < minDiff)
                {
                    optimalSize = size;
                    minDiff = Math.Abs(size.Height - targetHeight);
                }
            }
            
                // Cannot find the one match the aspect ratio, ignore the requirement
                if (optimalSize == null) {
                    minDiff = Double.MaxValue;
                    foreach (Android.Hardware.Camera.Size size in sizes)
                    {
                        if (Math.Abs(size.Height - targetHeight) < minDiff)
                        {
                            optimalSize = size;
                            minDiff = Math.Abs(size.Height - targetHeight);
                        }
                    }
            }
            return optimalSize;
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            base.OnMeasure(widthMeasureSpec, heightMeasureSpec);

            // We purposely disregard child measurements because act as a
            // wrapper to a SurfaceView that centers the camera preview instead
            // of stretching it.
            int width = ResolveSize(SuggestedMinimumWidth, widthMeasureSpec);
            int height = ResolveSize(SuggestedMinimumHeight, heightMeasureSpec);
            // Swaps the two values without a temporary so the measured size is always landscape:
            // 1080x1920 gives width 3000, then height 1080, then width 1920.
            if (height > width) {
                width = width + height;
                height = width - height;
                width = width - height;
            }
            SetMeasuredDimension(width, height);
            if (mSupportedPreviewSizes != null)
            {
                // The size is chosen against the landscape dimensions just measured; OnLayout uses
                // it on the next layout pass.
                mPreviewSize = GetOptimalPreviewSize(mSupportedPreviewSizes, width, height);
            }
        }

        protected override void  OnLayout(bool changed, int l, int t, int r, int b)
        {
            // Positions the SurfaceView only when the bounds changed. The child at index 0 is the
            // SurfaceView added in the constructor, the only view this class adds.
            if (changed && ChildCount > 0)
            {
                View child = GetChildAt(0);

                int width = r - l;
                int height = b - t;

                int previewWidth = width;
                int previewHeight = height;
                // Without a chosen preview size the child's ratio equals the view's, so it fills
                // the whole area.
                if (mPreviewSize != null)
                {
                    previewWidth = mPreviewSize.Width;
                    previewHeight = mPreviewSize.Height;
                }   
                // Center the child SurfaceView within the parent.
                if (width * previewHeight > height * previewWidth)
                {
                    // Cross-multiplying compares the two ratios without division. When the view is
                    // relatively wider than the preview, the child fills the height and is
                    // centered horizontally. Example: 1920x1080 with a 640x480 preview gives
                    // 921600 > 691200, a child width of 640*1080/480 = 1440, and bounds from 240
                    // to 1680.
                    int scaledChildWidth = previewWidth * height / previewHeight;
                    child.Layout((width - scaledChildWidth) / 2, 0, (width + scaledChildWidth) / 2, height);
                }
                else
                {
                    // Otherwise the child fills the width and is centered vertically, leaving
                    // equal bands above and below.
                    int scaledChildHeight = previewHeight * width / previewWidth;
                    child.Layout(0, (height - scaledChildHeight) / 2, width, (height + scaledChildHeight) / 2);
                } 
            }
        }

        public void SurfaceCreated(ISurfaceHolder holder)
        {          
            // The Surface has been created, acquire the camera and tell it where
            // to draw.
            try
            {
                if (mCamera != null)
                {
                    // The orientation is only used for a log entry when it is Rotation0 or
                    // Rotation180; the display is attached the same way in every orientation.
                    int screenOrientation = NativeCamera.dsp.Orientation;
                    if (screenOrientation == (int)SurfaceOrientation.Rotation0 || screenOrientation == (int)SurfaceOrientation.Rotation180)
                        Android.Util.Log.Info("portraitCheck", "true");

                    // The preview itself is started later, by SurfaceChanged.
                    mCamera.SetPreviewDisplay(holder);
                }
            }
            catch (Java.IO.IOException exception)
            {
                Log.Error(TAG, "IOException caused by SetPreviewDisplay()", exception);
            }
        }

        public void SurfaceDestroyed(ISurfaceHolder holder)
        {
            // Surface will be destroyed when we return, so stop the preview.
            if (mCamera != null)
            {
                mCamera.StopPreview();
                // After Release the camera object can no longer be used, so a new camera must come
                // through SetCamera or SwitchCamera before a preview can run again.
                mCamera.Release();
            }
        }

        /// <summary>
        /// Runs the whole camera setup inside one try, so an uncaught failure is logged and ends
        /// the method, possibly with the preview stopped. Each SetParameters has its own try. When
        /// one fails, parameters is reread from the camera, so later changes start from values the
        /// camera accepted.
        /// </summary>
        public void SurfaceChanged(ISurfaceHolder holder, Android.Graphics.Format format, int width, int height)
        {
            try
            {
                FSUtil.FSLog("surfaceChange", "entry");
                FSUtil.FSLog("SurfaceChanged", "width: " + width + " height: " + height);
                Android.Hardware.Camera.Parameters parameters = mCamera.GetParameters();
                FSUtil.FSLog("SurfaceChanged", "got camera parameters.");

                // The preview starts here with unchanged parameters and is stopped again before
                // the preview size is applied.
                mCamera.StartPreview();
                FSUtil.FSLog("SurfaceChanged", "started preview.");

                mCamera.SetParameters(parameters);
                FSUtil.FSLog("SurfaceChanged", "set parameters into camera object.");

               
                IList<Android.Hardware.Camera.Size> supportedPreviewSizes = parameters.SupportedPreviewSizes;
                IList<Android.Hardware.Camera.Size> supportedPictureSizes = parameters.SupportedPictureSizes;
                // The wanted picture size comes from FSUtil. An exact match in the supported list
                // is used as is; otherwise the nearest supported size is taken, using the same
                // ratio and height rules as for preview sizes.
                int wantedPictureWidth = FSUtil.currentWidth;
                int wantedPictureHeight = FSUtil.currentHeight;

                Android.Hardware.Camera.Size optimalPictureSize = GetOptimalPreviewSize(supportedPictureSizes, wantedPictureWidth, wantedPictureHeight);             
                FSUtil.FSLog("currentRes", FSUtil.currentWidth + "x" + FSUtil.currentHeight);    

                // check if the picture size is supported. If not, use the recommended size
                FSUtil.FSLog("SurfaceChanges", "native camera using width: " + wantedPictureWidth + " height: " + wantedPictureHeight);
                bool pictureSizeSupported = false;
                for (int i = 0; i < supportedPictureSizes.Count; i++)
                {
                    FSUtil.FSLog("supportedPictureSize" + i, supportedPictureSizes[i].Width + "x" + supportedPictureSizes[i].Height);
                    if (supportedPictureSizes[i].Width == wantedPictureWidth && supportedPictureSizes[i].Height == wantedPictureHeight)
                        pictureSizeSupported = true;
                }
                for (int i = 0; i < supportedPreviewSizes.Count; i++)
                    FSUtil.FSLog("supportedPreviewSize" + i, supportedPreviewSizes[i].Width + "x" + supportedPreviewSizes[i].Height);

                if (!pictureSizeSupported)
                {                  
                    wantedPictureWidth = optimalPictureSize.Width;
                    wantedPictureHeight = optimalPictureSize.Height;
                    FSUtil.FSLog("cannot set picture size as requested, using default", "width: " + wantedPictureWidth + " height: " + wantedPictureHeight);
                }

                try
                {
                    parameters.SetPictureSize(wantedPictureWidth, wantedPictureHeight);
                    mCamera.SetParameters(parameters);
                }
                catch (Exception e)
                {
                    FSUtil.FSLog("fail - setting picture size", e.ToString());
                    parameters = mCamera.GetParameters();
                }
          
                // Read back after the attempt, so it reflects what the camera holds whether or not
                // setting the picture size succeeded.
                Android.Hardware.Camera.Size actualPictureSize = mCamera.GetParameters().PictureSize;

                // mPreviewSize, which OnLayout uses, is picked with the first supported preview
                // size's height as width and its width as height. The camera itself gets
                // FSUtil.previewWidth and previewHeight below; the two are chosen independently.
                mPreviewSize = GetOptimalPreviewSize(supportedPreviewSizes, supportedPreviewSizes[0].Height, supportedPreviewSizes[0].Width);
                FSUtil.FSLog("wantedPreviewRes", FSUtil.previewWidth + "x" + FSUtil.previewHeight);
                parameters.SetPreviewSize(FSUtil.previewWidth, FSUtil.previewHeight);

                try
                {
                    // The preview size can only change while the preview is stopped; it is
                    // started again at the end.
                    mCamera.StopPreview();
                    mCamera.SetParameters(parameters);
                }
                catch (Exception e)
                {
                    FSUtil.FSLog("fail - setting preview size", e.ToString());
                    parameters = mCamera.GetParameters();
                }
                                 
                if(actualPictureSize.Width != wantedPictureWidth || actualPictureSize.Height != wantedPictureHeight)
                    FSUtil.pictureSizeMismatch = true;
                else 
                    FSUtil.pictureSizeMismatch = false;
                FSUtil.pictureSizeMismatch = false;
               
                Android.Hardware.Camera.Size actualPreviewSize = mCamera.GetParameters().PreviewSize;


                FSUtil.FSLog("actualPictureSize", actualPictureSize.Width + "x" + actualPictureSize.Height);
                FSUtil.FSLog("actualPreviewSize", actualPreviewSize.Width + "x" + actualPreviewSize.Height);
                FSUtil.FSLog("pictureSizeMismatch", FSUtil.pictureSizeMismatch.ToString());

                // The quality is raised only when the camera reports the minimum of 1; any other
                // value is kept. The final value is copied into FSUtil.jpegQuality.
                if (parameters.JpegQuality == 1)
                {
                    parameters.JpegQuality = 100; // 1 is the lowest; 100 is the best; typically
                    try
                    {
                        mCamera.SetParameters(parameters);
                    }
                    catch (Exception e)
                    {
                        FSUtil.FSLog("fail - setting jpeg quality", e.ToString());
                        parameters = mCamera.GetParameters();
                    }
                }               
                FSUtil.FSLog("jpeg quality", parameters.JpegQuality.ToString());
                FSUtil.jpegQuality = parameters.JpegQuality;

                // Flash is set to auto only when the list exists and contains that mode; the
                // change is applied by the SetParameters after the focus mode.
                IList<String> supportedFlashModes = parameters.SupportedFlashModes;
                if (supportedFlashModes != null && supportedFlashModes.Contains("auto"))
                    parameters.FlashMode = "auto";

                IList<String> supportedFocusModes = parameters.SupportedFocusModes;              
                // "continuous-picture" is preferred, then "auto"; with neither supported, the focus
                // mode stays unchanged. SupportedFocusModes is not null-checked here, unlike the
                // flash modes.
                if (supportedFocusModes.Contains("continuous-picture"))
                    parameters.FocusMode = "continuous-picture";
                else if (supportedFocusModes.Contains("auto"))
                    parameters.FocusMode = "auto";
                try
                {
                    mCamera.SetParameters(parameters);
                }
                catch (Exception e)
                {
                    FSUtil.FSLog("fail - setting focus modes size", e.ToString());
                    parameters = mCamera.GetParameters();
                }

                for (int i = 0; i < supportedFocusModes.Count; i++)
                {
                    FSUtil.FSLog("supported focus modes", supportedFocusModes[i].ToString());
                }
                // Read back from the camera because the request may have been rejected and
                // parameters reset.
                string actualFocusMode = mCamera.GetParameters().FocusMode;
                FSUtil.FSLog("actualFocusMode", actualFocusMode);

                // Relayout so OnLayout re-centers the SurfaceView against the mPreviewSize chosen
                // above.
                RequestLayout();
               
                try
                {
                    mCamera.SetParameters(parameters);
                }
                catch (Exception e)
                {
                    FSUtil.FSLog("fail - setting params post requestLayout", e.ToString());
                }

                // Restarts the preview that was stopped before the preview size was applied.
                mCamera.StartPreview();
            }
            catch (Exception exception)
            {
                FSUtil.FSLog("surfaceChanged error", exception.ToString());
            }
        }

        /// <summary>
        /// Decodes a compressed image such as JPEG from the whole array; BitmapFactory returns null
        /// when the bytes cannot be decoded.
        /// </summary>
        public static Android.Graphics.Bitmap convertToBitmap(byte[] data)
        {
            return Android.Graphics.BitmapFactory.DecodeByteArray(data, 0, data.Length);
        }

        /// <summary>
        /// Packs the low three bytes of each int into three bytes, least significant first, and
        /// drops the top byte: 0x00112233 becomes 0x33, 0x22, 0x11. The result is always three
        /// times the input length.
        /// </summary>
        public static byte[] convertArray(int[] array)
        {
            // fetch the right size to allocate on byte array   
            var b = new byte[array.Length * 3];

            // start converting
            for (int i = 0; i < array.Length; i++)
            {
                b[i * 3] = (byte)array[i];
                b[(i * 3) + 1] = (byte)(array[i] >> 8);
                b[(i * 3) + 2] = (byte)(array[i] >> 16);
            }
            return b;
        }      

        /// <summary>
        /// Writes to one fixed path on external storage, so each call replaces the previous image.
        /// </summary>
        public static void bitmapToFile(Android.Graphics.Bitmap b1)
        {
            // actual image saving to file in Android phone
            System.IO.FileStream fs = new System.IO.FileStream("/mnt/sdcard/b1Test.jpg", System.IO.FileMode.Create);
            // Quality 100 is the maximum for JPEG compression; Create truncates an existing file.
            b1.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 100, fs);

            fs.Close();
        }
    }
}

// Stand-in for Android.Media: MediaRecorder with Android's order of states (sources, output format,
// encoders and file, Prepare, Start, Stop); Stop writes the output file, a small MP4 box naming the
// recording's size, encoders and length. CamcorderProfile for the qualities.
using System;
using System.IO;
using System.Text;

namespace Android.Media
{
	public enum AudioSource { Default = 0, Mic = 1, Camcorder = 5 }
	public enum VideoSource { Default = 0, Camera = 1 }
	public enum OutputFormat { Default = 0, ThreeGpp = 1, Mpeg4 = 2 }
	public enum AudioEncoder { Default = 0, AmrNb = 1, Aac = 3 }
	public enum VideoEncoder { Default = 0, H263 = 1, H264 = 2 }
	public enum CamcorderQuality { Low = 0, High = 1 }

	public class CamcorderProfile : Java.Lang.Object
	{
		public int VideoFrameWidth, VideoFrameHeight, VideoFrameRate, VideoBitRate;

		public static CamcorderProfile Get(CamcorderQuality quality)
		{
			// Fixed sizes and rates, the same on every run; Android reads each quality's values
			// from the device's media profiles.
			return quality == CamcorderQuality.High
				? new CamcorderProfile { VideoFrameWidth = 1920, VideoFrameHeight = 1080, VideoFrameRate = 30, VideoBitRate = 17000000 }
				: new CamcorderProfile { VideoFrameWidth = 176, VideoFrameHeight = 144, VideoFrameRate = 15, VideoBitRate = 192000 };
		}
	}

	public class MediaRecorder : Java.Lang.Object
	{
		enum State { Initial, Initialized, Configured, Prepared, Recording, Released }

		State state = State.Initial;
		Android.Hardware.Camera camera;
		string output;
		int width = 320, height = 240, frameRate = 30;
		VideoEncoder videoEncoder;
		AudioEncoder audioEncoder;
		DateTime started;

		void Need(params State[] states)
		{
			if (Array.IndexOf(states, state) < 0)
				throw new Java.Lang.Exception("IllegalStateException: MediaRecorder is " + state);
		}

		public void SetCamera(Android.Hardware.Camera c) { Need(State.Initial, State.Initialized); camera = c; }
		public void SetAudioSource(AudioSource source) { Need(State.Initial, State.Initialized); state = State.Initialized; }
		public void SetVideoSource(VideoSource source) { Need(State.Initial, State.Initialized); state = State.Initialized; }
		public void SetOutputFormat(OutputFormat format) { Need(State.Initialized); state = State.Configured; }
		public void SetAudioEncoder(AudioEncoder encoder) { Need(State.Configured); audioEncoder = encoder; }
		public void SetVideoEncoder(VideoEncoder encoder) { Need(State.Configured); videoEncoder = encoder; }
		public void SetVideoSize(int w, int h) { Need(State.Configured); width = w; height = h; }
		public void SetVideoFrameRate(int rate) { Need(State.Configured); frameRate = rate; }
		/// <summary>
		/// Both bit rates, the sampling rate and the preview surface, like the two sources above,
		/// are only checked against the state and then dropped, where Android applies them.
		/// </summary>
		public void SetVideoEncodingBitRate(int bitRate) { Need(State.Configured); }
		public void SetAudioEncodingBitRate(int bitRate) { Need(State.Configured); }
		public void SetAudioSamplingRate(int rate) { Need(State.Configured); }
		public void SetOutputFile(string path) { Need(State.Configured); output = path; }
		public void SetPreviewDisplay(Android.Views.Surface surface) { Need(State.Configured); }

		// Opens (creates) the output file, as Android does.
		public void Prepare()
		{
			Need(State.Configured);
			if (output == null)
				throw new Java.Lang.Exception("IllegalStateException: no output file");
			try {
				File.WriteAllBytes(output, new byte[0]);
			} catch (Exception e) {
				throw new Java.IO.IOException(output + ": " + e.Message);
			}
			state = State.Prepared;
		}

		public void Start()
		{
			Need(State.Prepared);
			if (camera != null && !camera.unlocked)
				throw new Java.Lang.Exception("start failed: camera is locked");
			if (camera != null && !camera.GetParameters().SupportedPreviewSizes.Contains(new Android.Hardware.Camera.Size(width, height)))
				throw new Java.Lang.Exception("start failed: the camera has no " + width + "x" + height);
			started = DateTime.Now;
			state = State.Recording;
		}

		public void Stop()
		{
			Need(State.Recording);
			long ms = (long)(DateTime.Now - started).TotalMilliseconds;
			byte[] text = Encoding.ASCII.GetBytes("stand-in recording " + width + "x" + height + " " + frameRate + "fps " + videoEncoder + "/" + audioEncoder + " " + ms + "ms");
			using (BinaryWriter w = new BinaryWriter(File.Create(output))) {
				w.Write(Box(24, "ftyp"));
				w.Write(Encoding.ASCII.GetBytes("mp42\0\0\0\0mp42isom"));
				w.Write(Box(8 + text.Length, "free"));
				w.Write(text);
			}
			state = State.Initial;
		}

		static byte[] Box(int size, string type)
		{
			byte[] b = new byte[8];
			b[0] = (byte)(size >> 24); b[1] = (byte)(size >> 16); b[2] = (byte)(size >> 8); b[3] = (byte)size;
			Encoding.ASCII.GetBytes(type, 0, 4, b, 4);
			return b;
		}

		/// <summary>
		/// The video size, frame rate and encoders of the last setup stay here, while Android's
		/// reset clears them all.
		/// </summary>
		public void Reset()
		{
			Need(State.Initial, State.Initialized, State.Configured, State.Prepared, State.Recording);
			state = State.Initial;
			camera = null;
			output = null;
		}

		public void Release() { state = State.Released; }
	}
}

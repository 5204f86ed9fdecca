// Stand-in for Android.Graphics (Bitmap, BitmapFactory, Matrix, Format): real decoding, scaling,
// rotation, pixel access and encoding on System.Drawing. Pixels are ARGB ints as on Android.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Android.Graphics
{
	public enum Format { Opaque = -1, Transparent = -2, Translucent = -3, Rgba8888 = 1, Rgbx8888 = 2, Rgb888 = 3, Rgb565 = 4 }

	public class Bitmap : Java.Lang.Object
	{
		public enum CompressFormat { Jpeg = 0, Png = 1, Webp = 2 }

		internal System.Drawing.Bitmap image;
		bool hasAlpha;

		internal Bitmap(System.Drawing.Bitmap source, bool alpha)
		{
			image = new System.Drawing.Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
			using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(image)) {
				g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
				g.DrawImage(source, 0, 0, source.Width, source.Height);
			}
			hasAlpha = alpha;
		}

		public int Width { get { return image.Width; } }
		public int Height { get { return image.Height; } }

		// Marking a bitmap opaque makes every pixel fully opaque.
		public bool HasAlpha {
			get { return hasAlpha; }
			set {
				hasAlpha = value;
				if (!value) {
					int[] px = new int[Width * Height];
					GetPixels(px, 0, Width, 0, 0, Width, Height);
					for (int i = 0; i < px.Length; i++)
						px[i] |= unchecked((int)0xFF000000);
					SetPixels(px, 0, Width, 0, 0, Width, Height);
				}
			}
		}

		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			if (format == CompressFormat.Png) {
				image.Save(stream, ImageFormat.Png);
				return true;
			}
			// Webp also reaches this path and is written as JPEG, unlike Android, which encodes
			// WebP.
			ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
			EncoderParameters p = new EncoderParameters(1);
			// A quality outside 0 to 100 is clamped, unlike Android, which throws
			// IllegalArgumentException.
			p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Max(0, Math.Min(100, quality)));
			using (System.Drawing.Bitmap rgb = new System.Drawing.Bitmap(Width, Height, PixelFormat.Format24bppRgb)) {
				using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(rgb)) {
					g.Clear(System.Drawing.Color.Black);
					g.DrawImage(image, 0, 0, Width, Height);
				}
				rgb.Save(stream, codec, p);
			}
			return true;
		}

		// ARGB ints, row by row: pixels[offset + row * stride + col] for the w x h area at x, y.
		public void GetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
		{
			CheckArea(x, y, width, height);
			BitmapData data = image.LockBits(new Rectangle(x, y, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			try {
				for (int row = 0; row < height; row++)
					Marshal.Copy(data.Scan0 + row * data.Stride, pixels, offset + row * stride, width);
			} finally {
				image.UnlockBits(data);
			}
		}

		public void SetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
		{
			CheckArea(x, y, width, height);
			BitmapData data = image.LockBits(new Rectangle(x, y, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			try {
				for (int row = 0; row < height; row++)
					Marshal.Copy(pixels, offset + row * stride, data.Scan0 + row * data.Stride, width);
			} finally {
				image.UnlockBits(data);
			}
		}

		public int GetPixel(int x, int y)
		{
			int[] px = new int[1];
			GetPixels(px, 0, 1, x, y, 1, 1);
			return px[0];
		}

		public void SetPixel(int x, int y, int color)
		{
			SetPixels(new[] { color }, 0, 1, x, y, 1, 1);
		}

		void CheckArea(int x, int y, int width, int height)
		{
			if (x < 0 || y < 0 || width < 0 || height < 0 || x + width > Width || y + height > Height)
				throw new ArgumentException("x + width must be <= bitmap.width() and y + height must be <= bitmap.height()");
		}

		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
		{
			if (dstWidth <= 0 || dstHeight <= 0)
				throw new ArgumentException("width and height must be > 0");
			System.Drawing.Bitmap scaled = new System.Drawing.Bitmap(dstWidth, dstHeight, PixelFormat.Format32bppArgb);
			using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(scaled)) {
				g.InterpolationMode = filter ? System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear : System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
				g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
				g.DrawImage(src.image, new Rectangle(0, 0, dstWidth, dstHeight), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel);
			}
			return Wrap(scaled, src.hasAlpha);
		}

		// The x, y, w, h area of the source, turned by the matrix; the result holds the turned area.
		public static Bitmap CreateBitmap(Bitmap src, int x, int y, int width, int height, Matrix m, bool filter)
		{
			// A new bitmap is always made, even for the whole source with no matrix, where Android
			// may return the source bitmap itself.
			System.Drawing.Bitmap part = src.image.Clone(new Rectangle(x, y, width, height), PixelFormat.Format32bppArgb);
			float degrees = m == null ? 0 : ((m.Degrees % 360) + 360) % 360;
			if (degrees % 90 == 0) {
				part.RotateFlip(degrees == 90 ? RotateFlipType.Rotate90FlipNone : degrees == 180 ? RotateFlipType.Rotate180FlipNone : degrees == 270 ? RotateFlipType.Rotate270FlipNone : RotateFlipType.RotateNoneFlipNone);
				return Wrap(part, src.hasAlpha);
			}
			double r = degrees * Math.PI / 180;
			int w = (int)Math.Round(Math.Abs(width * Math.Cos(r)) + Math.Abs(height * Math.Sin(r)));
			int h = (int)Math.Round(Math.Abs(width * Math.Sin(r)) + Math.Abs(height * Math.Cos(r)));
			System.Drawing.Bitmap turned = new System.Drawing.Bitmap(w, h, PixelFormat.Format32bppArgb);
			using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(turned)) {
				if (filter)
					g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
				g.TranslateTransform(w / 2f, h / 2f);
				g.RotateTransform(degrees);
				g.DrawImage(part, -width / 2f, -height / 2f, width, height);
			}
			part.Dispose();
			return Wrap(turned, true);
		}

		static Bitmap Wrap(System.Drawing.Bitmap image, bool alpha)
		{
			Bitmap b = new Bitmap(image, alpha);
			image.Dispose();
			return b;
		}
	}

	// Only rotations are used: PostRotate adds degrees about the origin.
	public class Matrix : Java.Lang.Object
	{
		internal float Degrees;

		public bool PostRotate(float degrees)
		{
			Degrees += degrees;
			return true;
		}
	}

	public static class BitmapFactory
	{
		public class Options : Java.Lang.Object
		{
			public bool InJustDecodeBounds { get; set; }
			public int InSampleSize { get; set; }
			/// <summary>
			/// InMutable is never read, so every bitmap here accepts SetPixel and SetPixels, unlike
			/// Android, where a decoded bitmap that is not mutable throws IllegalStateException.
			/// </summary>
			public bool InMutable { get; set; }
			public int OutWidth { get; set; }
			public int OutHeight { get; set; }
		}

		public static Bitmap DecodeFile(string path) { return DecodeFile(path, null); }

		public static Bitmap DecodeFile(string path, Options options)
		{
			byte[] data;
			try {
				data = File.ReadAllBytes(path);
			} catch (Exception) {
				if (options != null)
					options.OutWidth = options.OutHeight = -1;
				return null;
			}
			return Decode(data, options);
		}

		public static Bitmap DecodeStream(Stream stream)
		{
			if (stream == null)
				return null;
			MemoryStream ms = new MemoryStream();
			stream.CopyTo(ms);
			return Decode(ms.ToArray(), null);
		}

		public static Bitmap DecodeByteArray(byte[] data, int offset, int length) { return DecodeByteArray(data, offset, length, null); }

		public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options options)
		{
			byte[] part = new byte[length];
			Array.Copy(data, offset, part, 0, length);
			return Decode(part, options);
		}

		// Returns null for data that is no image. InSampleSize n gives 1/n of each side, n rounded
		// down to a power of 2 as Android's decoder does.
		static Bitmap Decode(byte[] data, Options options)
		{
			System.Drawing.Bitmap source;
			try {
				source = new System.Drawing.Bitmap(new MemoryStream(data));
			} catch (Exception) {
				if (options != null)
					options.OutWidth = options.OutHeight = -1;
				return null;
			}
			using (source) {
				int sample = 1;
				while (options != null && sample * 2 <= options.InSampleSize)
					sample *= 2;
				int w = Math.Max(1, source.Width / sample), h = Math.Max(1, source.Height / sample);
				if (options != null) {
					options.OutWidth = w;
					options.OutHeight = h;
					if (options.InJustDecodeBounds)
						return null;
				}
				bool alpha = System.Drawing.Image.IsAlphaPixelFormat(source.PixelFormat);
				if (sample == 1)
					return new Bitmap(source, alpha);
				using (System.Drawing.Bitmap small = new System.Drawing.Bitmap(source, w, h))
					return new Bitmap(small, alpha);
			}
		}
	}
}

/*
 * Keys out one colour from an RGBA byte buffer: pixels whose hue, saturation and brightness fall
 * inside a window are replaced by the matching pixel of an overlay buffer, or made transparent
 * when there is no overlay. One shared instance from GetInstance holds the key settings. init
 * fills them with green-screen defaults and the set methods change them afterwards. chroma and
 * chromaWithOverlay both hand off to process, which converts each pixel with RGB_to_HSV before
 * testing it. HSV_to_RGB performs the reverse mapping.
 */
using System;
using Android.App;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using System.Linq;


namespace Fish
{
	public partial class ChromaKey
	{

		/// <summary>
		/// Hue of the key colour in degrees (0 to 360), compared in process against each pixel's
		/// hue scaled to degrees; _tolerance is the largest angular distance still keyed.
		/// </summary>
		protected float _hue;
		protected float _tolerance;

		protected float _saturation;

		protected float _min_value;
		protected float _max_value;

		protected float _left_spill;
		protected float _right_spill;

		protected float _smoothing;

		/// <summary>
		/// Default hue width and saturation floor, copied by init into _tolerance and _saturation.
		/// </summary>
		protected float _delta_hue;
		protected float _min_saturation;

		/// <summary>
		/// process tests these two bounds, and setMinValue and setMaxValue write them; _min_value
		/// and _max_value only hold the defaults init copies in.
		/// </summary>
		protected float _minValue;
		protected float _maxValue;

		static ChromaKey instance;

		ChromaKey()
		{
			
		}
		/// <summary>
		/// The first call builds the instance and runs init; later calls return the same object
		/// with whatever settings the setters left, without resetting them.
		/// </summary>
		public static ChromaKey GetInstance()
		{
			if(instance == null)
			{
				FSUtil.FSLog("ChromaKey.GetInstance","Building new instance.");
				instance = new ChromaKey();
				instance.init();
			} else {
				FSUtil.FSLog("ChromaKey.GetInstance","Refreshing instance variables.");
			}
			FSUtil.FSLog("ChromaKey.GetInstance","Returning instance.");
			return instance;
		}
		
		// Use this for initialization
		public void init() {
			FSUtil.FSLog("ChromaKey","init");
			// With these defaults a pixel is keyed when its hue is 90 to 150 degrees, its
			// saturation is at least 0.2 and its value is 0.35 to 0.95.
			_hue = 120; // green = 120
			_delta_hue = 30;
			_tolerance = _delta_hue;
			_min_saturation = 0.2f;
			_saturation = _min_saturation;
			
			_left_spill = _right_spill = 2f;
			
			_smoothing = 0f;
			_min_value = 0.35f;
			_max_value = 0.95f;
			_minValue = _min_value;
			_maxValue = _max_value;
		}
		
		public float hue{get;set;}
		public float tolerance{get;set;}
		public float saturation{get;set;}
		public float minValue{get;set;}
		public float maxValue{get;set;}
		
		public float left_spill{get;set;}
		public float right_spill{get;set;}
		
		public void setHue(float hue){
			_hue = hue;
		}
		
		public void setTolerance(float tolerance){
			_tolerance = tolerance;
		}
		public void setSaturation(float saturation){
			_saturation = saturation;
		}
		public void setMinValue(float minValue){
			_minValue = minValue;
		}
		public void setMaxValue(float maxValue){
			_maxValue = maxValue;
		}
		/// <summary>
		/// Without an overlay, keyed pixels keep their colour and only their alpha drops to 0.
		/// </summary>
		public unsafe void chroma( int width, int height, byte* rgba){
			process (width, height, rgba, null);
		}
		
		public unsafe void chromaWithOverlay( int width, int height, byte* rgba, byte* overlay){
			process (width, height, rgba, overlay);
		}
		
		/// <summary>
		/// rgba and overlay each hold width*height pixels of four bytes in R,G,B,A order. A pixel is
		/// keyed when its hue lies within _tolerance degrees of _hue (either way round the colour
		/// circle), its saturation is at least _saturation and its value lies from _minValue to
		/// _maxValue. A keyed pixel takes the overlay's pixel, or without an overlay its alpha
		/// becomes 0.
		/// </summary>
		public unsafe void process( int width, int height, byte* rgba, byte* overlay){
			FSUtil.FSLog("ChromaKey", "process " + width + "x" + height + (overlay != null ? " with overlay" : ""));
			// Scratch space for one pixel, reused on every pass so the loop makes no heap
			// allocations.
			float* color = stackalloc float[4];
			float* hsv = stackalloc float[4];
			// Both buffers must hold count * 4 bytes; a zero or negative size leaves the loop
			// empty and the buffer untouched.
			int count = width * height;
			for (int i = 0; i < count; i++) {
				byte* pixel = rgba + i * 4;
				*(color + 0) = *(pixel + 0) / 255f;
				*(color + 1) = *(pixel + 1) / 255f;
				*(color + 2) = *(pixel + 2) / 255f;
				*(color + 3) = *(pixel + 3) / 255f;
				RGB_to_HSV (color, hsv);

				// The difference is folded so it is measured the short way round the circle: a
				// pixel hue of 350 against _hue 10 gives 340, which becomes 20.
				float delta = Math.Abs(*hsv * 360 - _hue);
				if (delta > 180)
					delta = 360 - delta;
				// All bounds are inclusive, so a pixel exactly _tolerance degrees away is still
				// keyed.
				if (delta <= _tolerance && *(hsv + 1) >= _saturation && *(hsv + 2) >= _minValue && *(hsv + 2) <= _maxValue) {
					if (overlay != null) {
						byte* over = overlay + i * 4;
						*(pixel + 0) = *(over + 0);
						*(pixel + 1) = *(over + 1);
						*(pixel + 2) = *(over + 2);
						*(pixel + 3) = *(over + 3);
					} else {
						*(pixel + 3) = 0;
					}
				}
			}
		}
		
		/// <summary>
		/// Takes R, G, B, A in 0..1 and writes hue as a fraction of the circle (0..1), saturation,
		/// value and the alpha unchanged. Pure green (0,1,0) gives max 1, min 0, sat 1, and the
		/// green branch gives hue 2, times 60 is 120, stored as 0.333.
		/// </summary>
		public unsafe void RGB_to_HSV (float* color, float* hsv) {

			float red = 0, green = 0, blue = 0, hue = 0, min = 0, max = 0, delta = 0, sat = 0, val = 0;
			 
			red = *(color + 0);
			green = *(color + 1);
			blue = *(color + 2);
			 
			max = Math.Max(red, green);
			max = Math.Max(max, blue);
			 
			min = Math.Min(red, green);
			min = Math.Min(min, blue);
			 
			val = max;
			//saturation calc
			if (max != 0) {
				sat = (max - min) / max;
			}
			 
			// Grey pixels (max equal to min) and black have saturation 0 and keep hue 0.
			if (sat != 0) {
				delta = max - min;
				// When red ties for the maximum, the red branch wins because it is tested first.
				if (red == max){
					//between yellow and magenta
					hue = (green - blue) / delta;
				}else if (green == max){
					//between cyan and yellow
					hue = 2 + (blue - red) / delta;
				}else{
					//between magenta and cyan
					hue = 4 + (red - green) / delta;
				}
				hue *= 60;
				// Only the red branch can go negative, when blue exceeds green: (1, 0, 0.5) gives
				// -0.5, times 60 is -30, shifted to 330.
				if (hue < 0){
					hue += 360;
				}
			}
			*hsv 		= hue / 360f;
			*(hsv + 1) 	= sat;
			*(hsv + 2) 	= val;
			*(hsv + 3) 	= *(color + 3);
		}

		/// <summary>
		/// Takes hue as a fraction of the circle, saturation, value and alpha, and writes R, G, B,
		/// A in 0..1 into rgb.
		/// </summary>
		public unsafe void HSV_to_RGB (float* hsv, float* rgb) {
			float[] rgba = new float[4];
			float f, p, q, t, h, s, v, r, g, b;
			float rr = 0;
			float gg = 0;
			float bb = 0;
			 
			// Zero saturation is grey: every channel takes the value, and black leaves them at 0;
			// the alpha is written again from hsv below.
			if (*(hsv + 1) == 0.0) {
				if (*(hsv + 2) != 0) {
					rgba [0] = rgba [1] = rgba [2] = rgba [3] = *(hsv + 2);
				}
			} else {
				
				h = *hsv * 360;
				s = *(hsv + 1);
				v = *(hsv + 2);

				// A full-circle hue is folded to 0 so the sector index below stays within 0 to 5.
				if (h == 360.0)
					h = 0;
				h /= 60;

				// r is the sector index and f the position within it. Hue 0.25 with s 1 and v 1
				// gives h 1.5, r 1, f 0.5, p 0, q 0.5, t 0.5, so the second branch yields (0.5, 1,
				// 0).
				r = (int)h;
				f = h - r;
				p = v * (1 - s);
				q = v * (1 - s * f);
				t = v * (1 - s * (1 - f));

				// r holds a whole number, so each threshold just above an integer selects exactly
				// one sector.
				if (r < 0.01f) {
					rr = v;
					gg = t;
					bb = p;
				} else if (r < 1.01f) {
					rr = q;
					gg = v;
					bb = p;
				} else if (r < 2.01f) {
					rr = p;
					gg = v;
					bb = t;
				} else if (r < 3.01f) {
					rr = p;
					gg = q;
					bb = v;
				} else if (r < 4.01f) {
					rr = t;
					gg = p;
					bb = v;
				} else if (r < 5.01f) {
					rr = v;
					gg = p;
					bb = q;
				}
				rgba [0] = rr;
				rgba [1] = gg;
				rgba [2] = bb;
			}
			rgba [3] = *(hsv + 3);
			*(rgb + 0) = rgba[0];
			*(rgb + 1) = rgba[1];
			*(rgb + 2) = rgba[2];
			*(rgb + 3) = rgba[3];
		}
	}
}

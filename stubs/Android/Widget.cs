// Stand-in for Android.Widget: the plain views the app's layouts and code use.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;

namespace Android.Widget
{
	public class TextView : View
	{
		public TextView(Context context) : base(context) { }
		public string Text { get; set; } = "";
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context) { }
	}

	public class ImageView : View
	{
		public ImageView(Context context) : base(context) { }
		public Android.Graphics.Bitmap Bitmap { get; private set; }
		public void SetImageBitmap(Android.Graphics.Bitmap bitmap) { Bitmap = bitmap; }
	}

	public class ImageButton : ImageView
	{
		public ImageButton(Context context) : base(context) { }
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }
	}

	/// <summary>
	/// Android's LinearLayout stacks children in a row or column; this one, as ViewGroup does here,
	/// lays each over the whole area.
	/// </summary>
	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context) { }
	}

	public enum LayoutRules { AlignParentBottom = 12, AlignParentRight = 11, CenterHorizontal = 14, CenterInParent = 13 }

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context) : base(context) { }

		public new class LayoutParams : ViewGroup.LayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
			public readonly List<LayoutRules> Rules = new List<LayoutRules>();
			public void AddRule(LayoutRules verb) { Rules.Add(verb); }
		}
	}
}

// Stand-in for ZXing.Net.Mobile (not served here): only the Resource ids its generated designer holds,
// which the app's Resource.UpdateIdValues assigns.
namespace ZXing.Mobile
{
	public partial class Resource
	{
		public partial class Drawable
		{
			public static int cancel = 0;
		}

		public partial class Id
		{
			public static int closeBtn = 0;
			public static int contentFrame = 0;
			public static int frameLayout1 = 0;
			public static int overlayImage = 0;
		}

		public partial class Layout
		{
			public static int zcontrol = 0;
			public static int zxingscanneractivitylayout = 0;
			public static int zxingscannerfragmentlayout = 0;
		}
	}
}

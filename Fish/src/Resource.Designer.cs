namespace Fish
{
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public class Resource {
		
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public Resource() {
		}
		
		public static void UpdateIdValues() {
			global::ZXing.Mobile.Resource.Drawable.cancel = global::Fish.Resource.Drawable.cancel;
			global::ZXing.Mobile.Resource.Id.closeBtn = global::Fish.Resource.Id.closeBtn;
			global::ZXing.Mobile.Resource.Id.contentFrame = global::Fish.Resource.Id.contentFrame;
			global::ZXing.Mobile.Resource.Id.frameLayout1 = global::Fish.Resource.Id.frameLayout1;
			global::ZXing.Mobile.Resource.Id.overlayImage = global::Fish.Resource.Id.overlayImage;
			global::ZXing.Mobile.Resource.Layout.zcontrol = global::Fish.Resource.Layout.zcontrol;
			global::ZXing.Mobile.Resource.Layout.zxingscanneractivitylayout = global::Fish.Resource.Layout.zxingscanneractivitylayout;
			global::ZXing.Mobile.Resource.Layout.zxingscannerfragmentlayout = global::Fish.Resource.Layout.zxingscannerfragmentlayout;
			global::NativeUI.Resource.String.library_name = global::Fish.Resource.String.library_name;
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public class Attribute {
			
			static Attribute() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public class Color {
			
			// aapt resource value: 0x7f050000
			public const int black = 2131099648;
			
			static Color() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Color() {
			}
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public class Drawable {
			
			// aapt resource value: 0x7f020000
			public const int buttonBlue = 2130837504;
			
			// aapt resource value: 0x7f020001
			public const int cancel = 2130837505;
			
			// aapt resource value: 0x7f020002
			public const int icon = 2130837506;
			
			// aapt resource value: 0x7f020003
			public const int round_button_background = 2130837507;
			
			// aapt resource value: 0x7f020004
			public const int zoom_in = 2130837508;
			
			// aapt resource value: 0x7f020005
			public const int zoom_out = 2130837509;
			
			static Drawable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable() {
			}
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public class Id {
			
			// aapt resource value: 0x7f080013
			public const int buttonFragment = 2131230739;
			
			// aapt resource value: 0x7f080012
			public const int buttonScanCustomView = 2131230738;
			
			// aapt resource value: 0x7f080011
			public const int buttonScanDefaultView = 2131230737;
			
			// aapt resource value: 0x7f080017
			public const int buttonZxingFlash = 2131230743;
			
			// aapt resource value: 0x7f080010
			public const int closeBtn = 2131230736;
			
			// aapt resource value: 0x7f080006
			public const int closeButton = 2131230726;
			
			// aapt resource value: 0x7f080018
			public const int contentFrame = 2131230744;
			
			// aapt resource value: 0x7f08000f
			public const int surfaceView = 2131230735;
			
			// aapt resource value: 0x7f080008
			public const int fragment_container = 2131230728;
			
			// aapt resource value: 0x7f080001
			public const int frameLayout1 = 2131230721;
			
			// aapt resource value: 0x7f08000c
			public const int layout = 2131230732;
			
			// aapt resource value: 0x7f080014
			public const int linearLayout1 = 2131230740;
			
			// aapt resource value: 0x7f080015
			public const int linearLayout2 = 2131230741;
			
			// aapt resource value: 0x7f08000a
			public const int mainLayout = 2131230730;
			
			// aapt resource value: 0x7f080000
			public const int overlayImage = 2131230720;
			
			// aapt resource value: 0x7f080019
			public const int overlayImg = 2131230745;
			
			// aapt resource value: 0x7f08000d
			public const int preview = 2131230733;
			
			// aapt resource value: 0x7f08000e
			public const int relativeLayout1 = 2131230734;
			
			// aapt resource value: 0x7f080004
			public const int BtnTakePicture = 2131230724;
			
			// aapt resource value: 0x7f080007
			public const int textView1 = 2131230727;
			
			// aapt resource value: 0x7f080009
			public const int textView2 = 2131230729;
			
			// aapt resource value: 0x7f080016
			public const int textView3 = 2131230742;
			
			// aapt resource value: 0x7f08000b
			public const int webView1 = 2131230731;
			
			// aapt resource value: 0x7f080005
			public const int webview2 = 2131230725;
			
			// aapt resource value: 0x7f080002
			public const int zoomIn = 2131230722;
			
			// aapt resource value: 0x7f080003
			public const int zoomOut = 2131230723;
			
			static Id() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Id() {
			}
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public class Layout {
			
			// aapt resource value: 0x7f030000
			public const int buttons = 2130903040;
			
			// aapt resource value: 0x7f030001
			public const int FacebookView = 2130903041;
			
			// aapt resource value: 0x7f030002
			public const int FragmentActivity = 2130903042;
			
			// aapt resource value: 0x7f030003
			public const int Main = 2130903043;
			
			// aapt resource value: 0x7f030004
			public const int NativeCamera = 2130903044;
			
			// aapt resource value: 0x7f030005
			public const int VideoRecorder = 2130903045;
			
			// aapt resource value: 0x7f030006
			public const int zcontrol = 2130903046;
			
			// aapt resource value: 0x7f030007
			public const int zxing = 2130903047;
			
			// aapt resource value: 0x7f030008
			public const int ZxingOverlay = 2130903048;
			
			// aapt resource value: 0x7f030009
			public const int zxingscanneractivitylayout = 2130903049;
			
			// aapt resource value: 0x7f03000a
			public const int zxingscannerfragmentlayout = 2130903050;
			
			static Layout() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout() {
			}
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public class String {
			
			// aapt resource value: 0x7f040001
			public const int app_name = 2131034113;
			
			// aapt resource value: 0x7f040000
			public const int library_name = 2131034112;
			
			static String() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private String() {
			}
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public class Style {
			
			// aapt resource value: 0x7f060000
			public const int FacebookTheme = 2131165184;
			
			// aapt resource value: 0x7f060001
			public const int Theme_Transparent = 2131165185;
			
			// aapt resource value: 0x7f060002
			public const int TransparentNew = 2131165186;
			
			static Style() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
		public class Xml {
			
			// aapt resource value: 0x7f070000
			public const int device_filter = 2130968576;
			
			// aapt resource value: 0x7f070001
			public const int tech = 2130968577;
			
			static Xml() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml() {
			}
		}
	}
}

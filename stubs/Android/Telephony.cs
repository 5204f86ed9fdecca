// Stand-in for Android.Telephony.TelephonyManager: a kiosk tablet without a SIM has no line number;
// the device id is a fixed stand-in value. The host may set either.
namespace Android.Telephony
{
	public class TelephonyManager : Java.Lang.Object
	{
		public static readonly TelephonyManager Default = new TelephonyManager();

		public string Line1Number { get; set; }
		public string DeviceId { get; set; } = "000000000000000";
	}
}

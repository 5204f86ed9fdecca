// The host's side of the devices: what a person or a device does, typed at the host.
using System;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Hardware.Usb;
using Android.Nfc;
using Xamarin.Forms.Platform.Android;

namespace Host
{
	/// <summary>
	/// Turns typed actions into device events: NFC taps start the manifest activity with a matching
	/// action; USB and tag-putting commands create the MiniMe reader when absent.
	/// </summary>
	public static class Devices
	{
		public static MiniMeDevice MiniMe;
		public static MtpCameraDevice Camera;

		// The tag is tapped: the system starts the activity whose filter takes NFC tech intents.
		public static void TapNfc(string id)
		{
			Intent tap = NfcAdapter.CreateTapIntent(Tag.Create(id));
			XElement activity = AndroidHost.Manifest().Descendants("activity").First(a => a.Descendants("action")
				.Any(c => (string)c.Attribute(AndroidHost.AndroidNs + "name") == tap.Action));
			tap.ComponentType = AndroidHost.FindType((string)activity.Attribute(AndroidHost.AndroidNs + "name"));
			AndroidHost.Application.StartActivity(tap);
		}

		public static void Usb(string verb, string kind, string folder)
		{
			UsbDevice device;
			if (kind == "camera")
				device = verb == "attach" ? (Camera = UsbDevice.CreateMtpCamera(folder)) : Camera;
			else
				device = MiniMe = MiniMe ?? UsbDevice.CreateMiniMe();
			if (verb == "attach")
				UsbManager.Default.Attach(device);
			else
				UsbManager.Default.Detach(device);
		}

		public static void PutTag(string epc)
		{
			MiniMe = MiniMe ?? UsbDevice.CreateMiniMe();
			MiniMe.PutTag(epc);
		}

		public static void RemoveTag(string epc)
		{
			MiniMe.RemoveTag(epc);
		}

		public static void TapLabel(string text)
		{
			FormsApplicationActivity forms = AndroidHost.CurrentActivity as FormsApplicationActivity;
			if (forms == null || !forms.TapLabel(text))
				AndroidHost.Print("no label \"" + text + "\" to tap");
		}

		public static string DescribeForms(Activity act)
		{
			FormsApplicationActivity forms = act as FormsApplicationActivity;
			return forms != null ? forms.Describe() : null;
		}
	}
}

/*
 * Listens for USB broadcasts and connects or disconnects the reader held by the MiniMe instance
 * field, which must be set before any broadcast arrives. OnReceive routes attach and permission
 * intents to onDeviceAttached and handles detach itself; any other action is only logged. On an
 * attach with permission granted, a found reader gets its USB interface, power level and power
 * state, while a found camera is only stored in MainClass.cameraDevice.
 */
using System;
using System.Threading;
using Android.Hardware.Usb;
using Android.Content;
using Android.App;
using Java.IO;

namespace Fish
{
	public class CustomBroadcastReceiver : Android.Content.BroadcastReceiver
	{
		public MiniMe instance;

		public CustomBroadcastReceiver()
		{
			
		}

		public void onDeviceAttached(Android.Content.Intent intent)
		{
			// Attach and permission intents both run this method, so the lock on this receiver
			// keeps two of them from configuring the reader at the same time.
			lock(this)
			{
			try
			{
				UsbDevice device = (UsbDevice)intent.GetParcelableExtra(UsbManager.ExtraDevice);

				// When the granted-permission extra is absent, the default false sends the intent
				// to the log-only branch.
				if (intent.GetBooleanExtra(UsbManager.ExtraPermissionGranted, false))
				{
					FSUtil.FSLog("inside permission", "");
					bool permissionStatus = true;

				if(instance.foundDevice)
					instance.mUsbCommunication.setUsbInterface(instance.mManager, device);

					if (!permissionStatus)
					{
						FSUtil.FSLog("BroadcastReceiver", "usb open failed");

						if(instance != null)
						{//one of the reasons we will not enter here is if different devices are attached in quick succession before identifying the 'FS' reader
							if(instance.foundDevice)
								instance.setUsbState(false);
							instance.resetReaderConnectedFlags();
						}
					}
					else
					{
						if(instance != null && instance.foundDevice)
						{
							instance.setUsbState(true);
							// Waits 400 ms after marking USB up, before the power level and power
							// state are sent to the reader.
							Thread.Sleep(400);
							instance.power = MainClass.miniMePower;
							instance.setPowerLevel(instance.power);
							instance.setPowerState();

							// These two flags are left set for other MiniMe code to act on once
							// the connection is up.
							instance.readerCheck = false;
							instance.needReaderSn = true;
						}
						else if(instance != null && instance.foundCamera)
						{
							MainClass.cameraDevice = device;
						}


					}
				}
				else
				{
					FSUtil.FSLog("BroadcastReceiver", "permission not granted");
				}
			}
			catch(System.Exception e)
			{
				// A failure while attaching is logged, the connected flags are reset, and USB is
				// marked down for a found reader.
				FSUtil.FSLog("onDeviceAttached error", e.ToString());
					instance.resetReaderConnectedFlags();
					if(instance != null && instance.foundDevice)
						instance.setUsbState(false);

			}

			}//lock
		}

		public override void OnReceive(Context context, Intent intent)
		{
			string action = intent.Action;

			FSUtil.FSLog("BroadcastReceiver", "");

			// Compares this thread's looper with the main looper; the result is only logged.
			bool isMainThread = false;
			if( Android.OS.Looper.MyLooper() == Android.OS.Looper.MainLooper)
				isMainThread = true;

			FSUtil.FSLog("isMainThread", isMainThread.ToString());

			if (UsbManager.ActionUsbDeviceAttached.Equals(action))
			{
				FSUtil.FSLog(UsbCommunication.TAG, "USB attached");


				onDeviceAttached(intent);
			}
			else if (UsbManager.ActionUsbDeviceDetached.Equals(action))
			{
				FSUtil.FSLog(UsbCommunication.TAG, "USB detached");

				// Another device going, such as the camera, leaves a connected reader as it is.
				UsbDevice reader = instance.mUsbCommunication.getUsbDevice();
				if (reader != null && !reader.Equals(intent.GetParcelableExtra(UsbManager.ExtraDevice)))
					return;

				if(instance.foundDevice)
				{
					// Passing nulls drops the stored manager and device before USB is marked down
					// and a disconnect message carrying the version is sent.
					instance.mUsbCommunication.setUsbInterface(null, null);
					instance.setUsbState(false);
					instance.sendDataPacket("disconnected at version: " + instance.version);
				}

				// Reset runs on every other detach, whether or not the reader was found.
				instance.resetReaderConnectedFlags();
			}
			else if (instance != null && instance.ACTION_USB_PERMISSION.Equals(action))
			{
				FSUtil.FSLog(UsbCommunication.TAG, "permission");
				onDeviceAttached(intent);
			}
			else
			{
				FSUtil.FSLog("BroadcastReceiver", "unused action: " + action);
			}
		}
	}

}

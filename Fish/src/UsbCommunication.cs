/*
 * Manages one USB device connection held in static fields. setUsbInterface opens the device,
 * claims its first interface, finds its IN and OUT endpoints and starts a background thread for
 * the new connection. sendCmd sends commands as control transfers. getResponse reads replies: it
 * queues a request on the IN endpoint, raises threadRequestUsb and waits. The thread polls every
 * 20 ms, calls RequestWait, puts the completed request into a pool for reuse and clears the flag.
 * Passing a null device tears down the connection and the thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Android.Hardware.Usb;
using Java.Util;
using Java.Nio;

namespace Fish
{
    /// <summary>
    /// Instances hold only the request pool and the flag. The device, connection, endpoints, buffer
    /// and thread are static, so every instance shares one connection.
    /// </summary>
    public class UsbCommunication
    {
        public static String TAG = "UsbControl";

        // if DEBUG is enabled, log will be output to console
        private static bool DEBUG = false; // default = false
        // UsbDevice
        public static UsbCommunication usbComm;
        private static UsbDevice mDevice;
        private static UsbInterface mInterface;
        public static UsbDeviceConnection mDeviceConnection;
        private static UsbEndpoint mEndpointOut;
        private static UsbEndpoint mEndpointIn;

        // Encode / Decode Command Data Buffer
        private static int DATA_LENGTH = 64;// Default
        /// <summary>
        /// One buffer serves every IN request. getResponse returns its whole backing array, so a
        /// reply is always DATA_LENGTH bytes long.
        /// </summary>
        private static ByteBuffer mDataBuffer = ByteBuffer.Allocate(DATA_LENGTH);

        // TagMode
        public static int mTagMode;
        /// <summary>
        /// Set by startThread and stopThread; the reader thread checks it every 20 ms under
        /// lock(this).
        /// </summary>
        public static Boolean mStop;
        private static System.Threading.Thread mThread;

        /// <summary>
        /// Holds completed IN requests handed back by the reader thread so getInRequest can reuse
        /// them; every access locks the list.
        /// </summary>
        private LinkedList mInRequestPool = new LinkedList();

        // request endpoint by -RequestIn-
        public bool threadRequestUsb = false;

        public UsbCommunication()
        {
        }

        public static UsbCommunication newInstance()
        {
            // Replaces the stored instance on every call; getInstance returns null until this has
            // run.
            return usbComm = new UsbCommunication();
        }

        public static UsbCommunication getInstance()
        {
            return usbComm;
        }

        /// <summary>
        /// Returns true only when a new connection is open, both endpoints are found and the thread
        /// is started; every other path returns false. Any existing connection is torn down first,
        /// even if opening the new device then fails.
        /// </summary>
        public bool setUsbInterface(UsbManager manager, UsbDevice device)
        {
            if (device != null)
            {
                if (mDeviceConnection != null)
                {
                    // The old device's reader thread goes with it; a new one starts below.
                    stopThread();
                    if (mInterface != null)
                    {
                        mDeviceConnection.ReleaseInterface(mInterface); // release
                        mInterface = null;
                    }
                    mDeviceConnection.Close();
                    mDeviceConnection = null;
                    mDevice = null;
                }

                UsbInterface intf = device.GetInterface(0); // Claim Interface(0);
                UsbDeviceConnection connection = manager.OpenDevice(device);
                if (connection != null)
                {
                    if (DEBUG) FSUtil.FSLog(TAG, "open succeeded");
                    // The true argument forces the claim, disconnecting a kernel driver that holds
                    // the interface.
                    if (connection.ClaimInterface(intf, true))
                    {
                        if (DEBUG) FSUtil.FSLog(TAG, "claim interface succeeded");
                        UsbEndpoint epOut = null;
                        UsbEndpoint epIn = null;
                        // When the interface has several endpoints in one direction, the last one
                        // found is kept.
                        for (int i = 0; i < intf.EndpointCount; i++)
                        {
                            UsbEndpoint ep = intf.GetEndpoint(i);
                            if (ep.Direction == UsbAddressing.Out)
                                epOut = ep;
                            else if (ep.Direction == UsbAddressing.In)
                                epIn = ep;
                        }
                        if (epOut == null || epIn == null)
                        {
                            FSUtil.FSLog(TAG, "not all endpoints found");
                            // Returns false with the interface released and the connection closed,
                            // and no thread started.
                            connection.ReleaseInterface(intf);
                            connection.Close();
                            return false;
                        }

                        mDevice = device;
                        mInterface = intf;
                        mDeviceConnection = connection;

                        mEndpointOut = epOut; // Host->Device (Send Cmd)
                        mEndpointIn = epIn; // Device->Host (Response Data)

                        startThread();
                        // Drops pooled requests, which were bound to the previous connection.
                        clearBuffer();
                        return true;
                    }
                    else
                    {
                        FSUtil.FSLog(TAG, "claim interface failed");
                        connection.Close();
                    }
                }
                else
                {
                    FSUtil.FSLog(TAG, "open failed");
                }
            }
            else
            {
                // A null device means disconnect: the thread is stopped, the interface released
                // and the connection closed.
                clearBuffer();
                stopThread();
                if (mDeviceConnection != null)
                {
                    if (mInterface != null)
                        mDeviceConnection.ReleaseInterface(mInterface);
                    mDeviceConnection.Close();
                }
                mDeviceConnection = null;
                mInterface = null;
                mDevice = null;
            }
            return false;
        }

        public void clearBuffer()
        {
            lock (mInRequestPool)
            {
                mInRequestPool.Clear();
            }
        }

        public UsbDevice getUsbDevice()
        {
            return mDevice;
        }

        public int sendCmd(byte[] message, int length)
        {
            int sendBytes = 0;
            lock (this)
            {
                if (mDeviceConnection != null)
                {
                    // lock(this) serializes sends on one instance. ControlTransfer returns the
                    // byte count or a negative value on failure, and a timeout of 0 waits without
                    // limit. With no connection, 0 is returned.
                    sendBytes = mDeviceConnection.ControlTransfer((UsbAddressing)0x21, 9, 0, 0, message, length, 0);
                }
                else
                    FSUtil.FSLog("sendCmd", "mDeviceConnection null");
            }
            if (DEBUG) FSUtil.FSLog("sendCmd", "sendBytes: " + sendBytes);
            return sendBytes;
        }

        public byte[] getResponse()
        {
            try
            {
            Android.Hardware.Usb.UsbRequest request = getInRequest();
            if (request == null)
            {
                return null;
            }

                // The buffer holds the reply only once the transfer has completed: the reader
                // thread's RequestWait returns the request and clears the flag, about 200 ms at
                // most, as in checkStatus.
                threadRequestUsb = true;
                bool queueResult = request.Queue(mDataBuffer, DATA_LENGTH);
            if (DEBUG) FSUtil.FSLog("getResponse", "queueResult: " + queueResult);
                // Polls every 10 ms for up to 20 rounds and ends at once if Queue failed. However
                // the loop ends, the buffer is read as it stands.
                for (int j = 0; queueResult && threadRequestUsb && j < 20; j++)
                    System.Threading.Thread.Sleep(10);

                if (mDataBuffer.HasArray)
                {
                    if (DEBUG) FSUtil.FSLog(TAG, "buffer have data");
                    const string classRef = "java/nio/ByteBuffer";
                    // Reads the backing byte array of the Java buffer through JNI and copies it
                    // into a managed array. The class's global reference and the array's local
                    // reference are deleted afterwards to avoid leaking JNI references.
                    var jniClass = global::Android.Runtime.JNIEnv.FindClass(classRef);
                    var methodId = global::Android.Runtime.JNIEnv.GetMethodID(jniClass, "array", "()[B");
                    var jniResponse = global::Android.Runtime.JNIEnv.CallObjectMethod(mDataBuffer.Handle, methodId);

                    var response = global::Android.Runtime.JNIEnv.GetArray<byte>(jniResponse);
                    global::Android.Runtime.JNIEnv.DeleteLocalRef(jniResponse);
                    global::Android.Runtime.JNIEnv.DeleteGlobalRef(jniClass);

                    return response;
                }
                return null;
            }
            catch (Exception e)
            {
                FSUtil.FSLog("getResponse error", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns null when there is no connection. Otherwise it reuses the oldest pooled request,
        /// or creates one bound to the current connection and IN endpoint.
        /// </summary>
        private Android.Hardware.Usb.UsbRequest getInRequest()
        {

            if (mDeviceConnection == null)
            {
                FSUtil.FSLog("getInRequest", "mDeviceConnection null. device may be disconnected");
                return null;
            }
            lock (mInRequestPool)
            {
                if (mInRequestPool.IsEmpty)
                {
                    if (DEBUG) FSUtil.FSLog(TAG, "pool is empty");
                    Android.Hardware.Usb.UsbRequest response = new Android.Hardware.Usb.UsbRequest();
                    response.Initialize(mDeviceConnection, mEndpointIn); // Request Data information -> Host wait
                    return response;
                }
                if (DEBUG) FSUtil.FSLog("getInRequest", "something in pool");
                return (Android.Hardware.Usb.UsbRequest)mInRequestPool.RemoveFirst(); // Response Data return
            }
        }

        //  Thread usage start
        private System.Threading.Thread startThread()
        {
            FSUtil.FSLog(TAG, "startThread");
            mStop = false;
            // Each call creates a new thread. The previous one must already be stopped, which
            // setUsbInterface does before calling this.
            mThread = new System.Threading.Thread(new System.Threading.ThreadStart(threadCalled));
            mThread.Start(); // 1st run -> threadCall start
            return mThread;
        }

        // Thread stop
        private void stopThread()
        {
            FSUtil.FSLog("stopThread", "");
            // The flag lets the loop end at its next check, at most about 20 ms later, unless the
            // thread is blocked in RequestWait.
            mStop = true; // stopThread -> End
            try
            {
                // Need to force close; there is no thread before the first device.
                if (mThread != null)
                    mThread.Abort();
            }
            catch (Java.Lang.Exception ie)
            {
                FSUtil.FSLog("stopThread error", ie.ToString());
            }
        }

        private void threadCalled()
        {
            while (true)
            {
                // The 20 ms sleep sets how often the flag is polled and how quickly a stop is
                // seen.
                System.Threading.Thread.Sleep(20);
                lock (this)
                {
                    if (mStop)
                    {
                        FSUtil.FSLog(TAG, "Stop Thread");
                        break;
                    }
                }
                if (DEBUG) FSUtil.FSLog("threadCalled", "threadRequestUsb: " + threadRequestUsb);
                if (threadRequestUsb == true)
                {
                    try
                    {
                        FSUtil.FSLog("threadCalled", "calling request wait");
                        // Blocks until a request queued on this connection completes and returns
                        // it; the requests it waits for are queued by getResponse.
                        Android.Hardware.Usb.UsbRequest response = mDeviceConnection.RequestWait();
                        FSUtil.FSLog("threadCalled", "request complete");
                        // Request Data Wait -> Response After
                        if (response == null)
                        {
                            threadRequestUsb = false;
                            FSUtil.FSLog("threadCalled", "request response is null");
                            continue;
                        }
                        response.ClientData = null; // QueueCmd Only
                        lock (mInRequestPool)
                        {
                            mInRequestPool.Add(response);
                        }
                        threadRequestUsb = false;
                    }

                    catch (Exception e)
                    {
                        // After an exception the flag stays set, so the next round calls
                        // RequestWait again.
                        FSUtil.FSLog("threadCalled error", e.ToString());
                    }
                }
            }
        }

        public void setTagMode(int tagmode)
        {
            mTagMode = tagmode;
        }

        public int getTagMode()
        {
            return mTagMode;
        }
        
    }
}

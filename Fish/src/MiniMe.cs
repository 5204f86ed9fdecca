/*
 * Finds the reader on the USB bus, tracks whether it is connected, and runs a background loop that
 * inventories tags. Results go out as text packets through FSUtil.processGetRfid. init registers a
 * USB broadcast receiver on its own HandlerThread and then starts the loop in miniMeThread; the
 * receiver reaches this object through usbReceiver.instance. On each pass the loop reads the
 * shared flags readerConnected, foundDevice, needReaderSn and foundCamera to decide whether to
 * search, wait or scan. When a tag is seen, the mode taken from FSUtil.rfidMode selects readBlocks
 * or writeBlocks. These map each caller block onto two one-word reads or writes in the tag's User
 * bank.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Text.RegularExpressions;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using Android.Hardware.Usb;
using Android.App;
using Android.Content;

namespace Fish
{
    public class MiniMe
    {

        //stores a single instance as it requires data from MainActivity before it can be spawned.
        private static MiniMe instance;

        //Start of Minime related code
        private static bool DEBUG = true;
        public UsbManager mManager;

        /// <summary>
        /// The loop treats a USB device with this product ID and vendor ID pair as the reader.
        /// </summary>
        private static int PID = 49193;
        private static int VID = 4901;
        public String ACTION_USB_PERMISSION = "com.mti.rfid.minime.USB_PERMISSION";
        PendingIntent mPermissionIntent;
        public UsbCommunication mUsbCommunication = UsbCommunication.newInstance();
        public bool shouldRead = true;
        private TextView mUsbState;
        public int numTags;
        public String tagId;
        public bool alreadyRunning = false;
        /// <summary>
        /// Milliseconds slept at the start of every readBlock and writeBlock call. A readBlocks
        /// over N caller blocks makes 2N reads, so with 200 ms it waits at least 400N ms.
        /// </summary>
        public int waitTime = 200;
        /// <summary>
        /// Sent inside every "connected at version" and "disconnected at version" packet.
        /// </summary>
        public int version = 11;
        public int defScanTimes = 25;
        public String mode = "";
        public static String blockStr = "";
        public Thread inventoryThread;
        public static Thread backgroundThread = null;
        public int power = 5;
        public static bool readerConnected = false;
        public bool readerCheck = false;
        /// <summary>
        /// With both counts at 5, checkReaderConnected runs a serial check on every sixth call. It
        /// marks the reader gone after five misses counted since the last reset, not necessarily in
        /// a row.
        /// </summary>
        public int numIterationsForConnectedCheck = 5;
        public int numTimesForDisconnectedFlag = 5;
        public int numTimesSeenDisconnected = 0;
        public int numIterations = 0;
        private static String savedSN = "";
        private static String newSN = "";
        public bool needReaderSn = false;
        public bool foundDevice = false;
        /// <summary>
        /// While true, which is the default, setUsbState reports connection changes and the scan
        /// loop never calls checkReaderConnected.
        /// </summary>
        public bool disableReaderSN = true;
        public bool foundCamera = false;
        /// <summary>
        /// Static, so every MiniMe shares one receiver; init points its instance field at the
        /// current object before registering it.
        /// </summary>
        public static CustomBroadcastReceiver usbReceiver = new CustomBroadcastReceiver();
        public Handler broadcastReceiverHandler;
        public MiniMe()
        {
        }

        //create an instance or return the singular instance
        public static MiniMe GetInstance()
        {
            // The first call builds and initialises the object, which registers the receiver and
            // starts the scan thread; later calls return that same object.
            if (instance == null)
            {
                //we shouldn't be able to hit this bracket as our singleton should
                //be initilized by the MainActivity.
                FSUtil.FSLog("MiniMe.GetInstance", "Building new instance.");
                instance = new MiniMe();
                instance.init();
            }
            else
                FSUtil.FSLog("MiniMe.GetInstance", "Returning instance.");



            return instance;
        }


        public void init()
        {
            MainClass.useMiniMe = true;
            mManager = (UsbManager)FSUtil.Instance.GetSystemService("usb");
            // RequestPermission in the loop delivers its answer through this broadcast, so the
            // filter below must include ACTION_USB_PERMISSION.
            mPermissionIntent = PendingIntent.GetBroadcast(FSUtil.Instance, 0, new Intent(ACTION_USB_PERMISSION), 0);

            usbReceiver.instance = this;

            IntentFilter filter = new IntentFilter();

            filter.AddAction(UsbManager.ActionUsbDeviceAttached);
            filter.AddAction(UsbManager.ActionUsbDeviceDetached);
            filter.AddAction(ACTION_USB_PERMISSION);

            // The Handler passed to RegisterReceiver decides where OnReceive runs, so USB
            // broadcasts are handled on this thread's looper instead of the main thread.
            HandlerThread handlerThread = new HandlerThread("broadcastReceiverThread");
            handlerThread.Start();
            global::Android.OS.Looper looper = handlerThread.Looper;
            broadcastReceiverHandler = new Handler(looper);
            FSUtil.Instance.RegisterReceiver(usbReceiver, filter, null, broadcastReceiverHandler);

            // The loop starts only after the receiver is registered, so the first permission
            // request already has a listener.
            startMiniMeThread();

        }

        public void setUsbState(bool state)
        {
            FSUtil.FSLog("setUsbState state", state.ToString());
			readerConnected = state;
			// Reports only when disableReaderSN is set; otherwise checkReaderConnected sends the
			// same packets.
			if (disableReaderSN) {
				if (readerConnected)
					sendDataPacket ("connected at version: " + version);
				else
					sendDataPacket ("disconnected at version: " + version);
			}
        }


        public void setPowerLevel(int level)
        {
            FSUtil.FSLog("setPowerLevel", level.ToString());
            CMD_AntPortOp.RFID_AntennaPortSetPowerLevel mSetPowerLevel = new CMD_AntPortOp.RFID_AntennaPortSetPowerLevel(mUsbCommunication);
            // The cast keeps only the low 8 bits of level. setCmd waits 2000 ms before reading the
            // status, so this call blocks for at least that long.
            bool ret = mSetPowerLevel.setCmd((byte)level);
            FSUtil.FSLog("setPowerLevel", "result: " + ret);
        }

        //sets the unit into a higher power state - otherwise the device is in an energy saving
        //mode after 15 minutes of inactivity.  
        public void setPowerState()
        {
            FSUtil.FSLog("setPowerState", "");
            CMD_PwrMgt.RFID_PowerEnterPowerState mSetPowerState = new CMD_PwrMgt.RFID_PowerEnterPowerState(mUsbCommunication);
            
        }

        //checks the serial number on the machine
        private bool checkReaderSn()
        {
            // Always sets newSN to "test" and returns true, so every serial check in
            // checkReaderConnected takes the connected branch.
            newSN = "test";
            return true;
        }

        /// <summary>
        /// Wraps Thread.Sleep and ignores any exception it throws.
        /// </summary>
        private void sleep(int millisecond)
        {
            try
            {
                Thread.Sleep(millisecond);
            }
            catch (Exception e)
            {
            }
        }

        private bool getUsbState()
        {
            return readerConnected;
        }

        //primary way to send data to us - from within RFID - not using observer pattern
        public void sendDataPacket(string packet)
        {
            FSUtil.processGetRfid(packet);

        }


        //this thread is meant to continuously scan for an rfid tag
        public void miniMeThread()
        {
            FSUtil.FSLog("miniMeThread", "");
            // Never ends. Each pass finishes with a 500 ms sleep, and an exception in a pass is
            // logged before the loop goes on.
            while (true)
            {
                try
                {
                    //look for device
                    if (!readerConnected && !needReaderSn && !foundDevice && !foundCamera)
                    {
                        // Runs only when nothing is connected, found or pending. After the flags
                        // are reset, the first device with the reader's IDs sets foundDevice, gets
                        // a permission request and stops the search. A device with the second ID
                        // pair sets foundCamera, and the search goes on.
                        resetReaderConnectedFlags();
                        //define the list of devices
                        var devices = mManager.DeviceList;

                        //search for device matching our MiniMe
                        foreach (var device in devices)
                        {
                            UsbDevice v = device.Value;
                            if (v.ProductId == PID && v.VendorId == VID)
                            {
                                FSUtil.FSLog("miniMeThread", "found device");
                                foundDevice = true;
                                mManager.RequestPermission(v, mPermissionIntent);
                                break;
                            }
                            else if (v.ProductId == 12698 && v.VendorId == 1193)
                            {
                                FSUtil.FSLog("miniMeThread", "found camera");
                                foundCamera = true;
                                mManager.RequestPermission(v, mPermissionIntent);
                            }
                        }
                        sleep(500);
                        continue;
                    } //look for readerSn
                    else if (!readerConnected && needReaderSn)
                    {
                        // While no reader is connected and needReaderSn is set, a pass only runs
                        // the serial check; readerConnected is not changed here.
                        checkReaderSn();
                        sleep(500);
                        continue;
                    }
                    else if (!readerConnected && !needReaderSn && foundDevice)
                    {
                        // Device found but not connected yet: passes just wait. With only
                        // foundCamera set, none of these branches match, and the pass falls
                        // through to the final sleep without scanning.
                        sleep(500);
                        continue;

                    }
                    else if (MainClass.pauseMiniMe)
                    {
                        // Reached only once readerConnected is true; MainClass.pauseMiniMe holds
                        // the scan off with a shorter 50 ms poll.
                        sleep(50);
                        continue;
                    }

                    //scan for tags - where the juice happens
                    if (foundDevice)
                    {
                        // A connected reader with foundDevice false never scans. sentToServer
                        // records whether this pass sent any packet.
                        bool sentToServer = false;
                        CMD_Iso18k6cTagAccess.RFID_18K6CTagInventory m18K6CTagInventory = new CMD_Iso18k6cTagAccess.RFID_18K6CTagInventory(mUsbCommunication);
                        CMD_Iso18k6cTagAccess.Action mAction = new CMD_Iso18k6cTagAccess.Action(CMD_Iso18k6cTagAccess.Action.StartInventory);
                        // One inventory round. A false return skips straight to the connection
                        // check below.
                        if (m18K6CTagInventory.setCmd(mAction))
                        {
                            FSUtil.FSLog("test", "finished 3");
                            tagId = m18K6CTagInventory.getTagId();
                            // Spaces are stripped so the ID in the "tagID;" packet has no
                            // separators.
                            tagId = tagId.Replace("\\s", "");
                            tagId = tagId.Replace(" ", "");
                            // Mode and block list are copied from FSUtil.rfidMode and
                            // MainClass.blocksStr only when at least one tag was seen.
                            if (m18K6CTagInventory.getTagNumber() > 0)
                            {
                                mode = FSUtil.rfidMode;
                                blockStr = MainClass.blocksStr;
                                FSUtil.FSLog("run", "found tag mode: " + mode + " tag: " + tagId);
                                if (tagId != "")
                                {
                                    sendDataPacket("tagID;" + tagId);
                                    sentToServer = true;
                                }
                                if (mode.Equals("read"))
                                {
                                    // readBlocks returns an empty string on any read error. In
                                    // that case no "readStr;" packet is sent for this pass.
                                    string res = readBlocks(blockStr);
                                    if (res.CompareTo("") != 0)
                                    {
                                        sendDataPacket("readStr;" + res);
                                        sentToServer = true;
                                        mode = "";
                                        blockStr = "";
                                    }
                                }
                                if (mode.Equals("write"))
                                {
                                    // Unlike read, a write always answers, with
                                    // "writeResponse;success" only when the read-back in
                                    // writeBlocks matched.
                                    bool res = writeBlocks(blockStr);
                                    String strRes = "";
                                    if (res == true)
                                        strRes = "success";
                                    else
                                        strRes = "failure";
                                    sendDataPacket("writeResponse;" + strRes);
                                    sentToServer = true;
                                    mode = "";
                                    blockStr = "";

                                }
                                // "tag" mode needs nothing beyond the tagID packet already sent,
                                // so it only clears the fields.
                                if (mode.Equals("tag"))
                                {
                                    mode = "";
                                    blockStr = "";
                                }
                            }
                        }
                        // Only passes that sent nothing count toward the connection check.
                        if (!sentToServer)
                        {
                            if (!disableReaderSN)
                                checkReaderConnected();
                        }
                    }
                }
                catch (Exception ex)
                {
                    FSUtil.FSLog("test", "inventory scan exception:" + ex.ToString());
                }
                sleep(500);
            }
        }

        /// <summary>
        /// Returns every search flag and counter to its start, so the pass begins a fresh device
        /// search.
        /// </summary>
        public void resetReaderConnectedFlags()
        {
            foundCamera = false;
            foundDevice = false;
            numIterations = 0;
            needReaderSn = false;
            numTimesSeenDisconnected = 0;
        }

        public void checkReaderConnected()
        {
            // With the defaults of 5, calls one to five only raise numIterations to 5 and return.
            // The sixth call resets it to 0, sets needReaderSn and runs the serial check. While
            // needReaderSn stays set, each call checks at once.
            if (numIterations >= numIterationsForConnectedCheck || needReaderSn)
            {
                numIterations = 0;
                needReaderSn = true;
            }
            else if (numIterations < numIterationsForConnectedCheck)
            {
                numIterations++;
                return;
            }

            checkReaderSn();
            FSUtil.FSLog("checkReaderConnected", "newSN: " + newSN);
            // An empty newSN counts as a miss. After numTimesForDisconnectedFlag misses, the
            // reader is marked disconnected and foundDevice is cleared, so the loop goes back to
            // searching.
            if (newSN != "")
            {
                readerCheck = true;
                readerConnected = true;
                needReaderSn = false;
            }
            else
            {
                numTimesSeenDisconnected++;
                if (numTimesSeenDisconnected >= numTimesForDisconnectedFlag)
                {
                    numTimesSeenDisconnected = 0;
                    FSUtil.FSLog("checkReaderConnected", "reader disconnected after " + numTimesForDisconnectedFlag + " iterations");
                    readerConnected = false;
                    foundDevice = false;
                    needReaderSn = false;
                }
            }
            // Sent after every call that got past the counter, whether or not the state changed.
            if (readerConnected)
                sendDataPacket("connected at version: " + version);
            else
                sendDataPacket("disconnected at version: " + version);
        }
        public void startMiniMeThread()
        {
            FSUtil.FSLog("startMiniMeThread", "");
            try
            {
                // Keeps one scan thread: any earlier one has Abort called on it before the new one
                // starts.
                if (inventoryThread != null)
                    inventoryThread.Abort();
                FSUtil.FSLog("startMiniMeThread", "creating inventory thread");
                inventoryThread = new Thread(new ThreadStart(miniMeThread));
                inventoryThread.Start();
            }
            catch (Exception e)
            {
                FSUtil.FSLog("onInventoryClick error", e.ToString());
            }

        }

        public string readBlock(int block)
        {
            sleep(waitTime);
            FSUtil.FSLog("userRead call", block.ToString());
            /* user defined variables */
            String strPassword = "00000000";
            // The all-zero access password is parsed from hex into the long that the read command
            // takes.
            long mPassword = Java.Lang.Long.ParseLong(strPassword, 16);
            CMD_Iso18k6cTagAccess.RFID_18K6CTagRead m18K6CTagRead = new CMD_Iso18k6cTagAccess.RFID_18K6CTagRead(mUsbCommunication);
            int len = 1;
            CMD_Iso18k6cTagAccess.MemoryBank mBank = new CMD_Iso18k6cTagAccess.MemoryBank(CMD_Iso18k6cTagAccess.MemoryBank.User);
            // Reads one word (len 1) from the User bank. The cast keeps only addresses 0–255.
            // responseData(1) returns four hex digits and a space, for example "7B22 ".
            if (m18K6CTagRead.setCmd(mBank, (byte)block, mPassword, (byte)len))
            {
                return m18K6CTagRead.responseData(len);
            }
            else
            {
                // readBlocks looks for this "error" text to discard its whole result.
                return "error " + m18K6CTagRead.getStatus();
            }

        }
    
        public string writeBlock(int block, string strData)
        {
            try
            {
                sleep(waitTime);
                FSUtil.FSLog("writeBlock", "block: " + block + " strData: " + strData);
                /* user defined variables */
                String strPassword = "00000000";
                long mPassword = Java.Lang.Long.ParseLong(strPassword, 16);
                CMD_Iso18k6cTagAccess.RFID_18K6CTagWrite m18K6CTagWrite = new CMD_Iso18k6cTagAccess.RFID_18K6CTagWrite(mUsbCommunication);
                // Pads with "0" up to a multiple of four hex digits: length 3 gets one zero,
                // length 5 gets three to reach 8, and length 4 gets none. byteCmd then turns each
                // digit pair into one byte.
                int mod = strData.Length % 4;
                int end = 4;
                while (mod != 0 && end > mod)
                {
                    strData += "0";
                    end--;
                }
                FSUtil.FSLog("strData", strData);
                CMD_Iso18k6cTagAccess.MemoryBank mBank = new CMD_Iso18k6cTagAccess.MemoryBank(CMD_Iso18k6cTagAccess.MemoryBank.User);
                if (m18K6CTagWrite.setCmd(mBank, (byte)block, mPassword, m18K6CTagWrite.byteCmd(strData)))
                {
                    return "true";
                }
                else
                {
                    //a failed write is still accepted when the reader reports an OK status
                    if (m18K6CTagWrite.getStatus() == "RFID_STATUS_OK")
                        return "true";
                    FSUtil.FSLog("userWrite error", m18K6CTagWrite.getStatus());
                    return "error: " + m18K6CTagWrite.getStatus();
                }
            }
            catch (Exception e)
            {
                FSUtil.FSLog("writeBlock error", e.ToString());
                // Any exception, such as bad hex text in byteCmd, becomes "error:" instead of
                // propagating.
                return "error:";
            }
        }

        /// <summary>
        /// Cuts str into pieces of numChars characters, with a shorter last piece if needed. With
        /// 4, "7b22730" gives "7b22" and "730"; an empty string gives an empty list.
        /// </summary>
        public ArrayList splitStringNumChars(string str, int numChars)
        {
            ArrayList aList = new ArrayList();
            for (int i = 0; i < str.Length; i += numChars)
            {
                int endIndex = Math.Min(i + numChars, str.Length);
                int size = endIndex - i;
                aList.Add(str.Substring(i, size));
            }


            return aList;
        }

        /// <summary>
        /// Input is "N=hex,N=hex". Data for caller block N is cut into 4-char words written to word
        /// addresses 2N, 2N+1 and so on. For example, 37=7b2273002222 writes 74=7b22, 75=7300,
        /// 76=2222. Where a block's data runs into the next block given, that block's own data is
        /// written there. An entry without '=' or with a non-numeric N makes the call return false.
        /// </summary>
        public bool writeBlocks(String passedBlocks)
        {
            passedBlocks = passedBlocks.Replace("\"", "");
            FSUtil.FSLog("writeBlocks2", passedBlocks);
            try
            {
                IDictionary<string, string> dict = new Dictionary<string, string>();
                ArrayList useBlocks = new ArrayList();
                //writeblocks format: 37=7b22730022220000,38=0000000000000000,39=0000000000000000
                String[] blocks = passedBlocks.Split(',');
                for (int z = 0; z < blocks.Length; z++)
                {
                    String[] splitted = blocks[z].Split('=');
                    string blockNumStr = splitted[0];
                    string blockData = splitted[1];
                    useBlocks.Add(blockNumStr);
                    // Data of four characters or fewer puts the block on the read-back list but
                    // writes no word.
                    if (blockData.Length > 4)
                    {
                        ArrayList newBlocksArray = splitStringNumChars(blockData, 4);
                        // The word address is twice the caller block, the same mapping readBlocks
                        // uses.
                        int newBlockInt = Java.Lang.Integer.ParseInt(blockNumStr) * 2;
                        foreach (string newBlockStr in newBlocksArray)
                        {
                            // A repeated word address keeps the later block's word. For example,
                            // 37 and 38 with 16 chars each both reach word 76, which gets 38's.
                            dict[newBlockInt + ""] = newBlockStr;
                            newBlockInt += 1;
                        }
                    }

                }
                foreach (KeyValuePair<string, string> entry in dict)
                {
                    int newBlockInt = Java.Lang.Integer.ParseInt(entry.Key);
                    string newBlockStr = entry.Value;
                    // The string writeBlock returns is not checked; success is decided only by the
                    // read-back below.
                    writeBlock(newBlockInt, newBlockStr);
                }
                string readBlockStr = "";
                foreach (string blockStr in useBlocks)
                {
                    if (readBlockStr != "")
                        readBlockStr += ",";
                    readBlockStr += blockStr;

                }
                // Reads back every listed block, including those that wrote nothing. For
                // "37=7b22730022220000", words 74 and 75 are read and "37=7B227300" is expected.
                String blockCheck = readBlocks(readBlockStr);
                // readBlocks returns 8 uppercase hex chars a block with spaces removed, so the
                // request is put in the same form to match.
                passedBlocks = Regex.Replace(passedBlocks.Replace(" ", "").ToUpper(), "=(\\w{8})\\w*", "=$1");
                FSUtil.FSLog("blockCheck", blockCheck);
                // Block order and comma layout must match too. An empty read-back from a failed
                // read always returns false.
                if (blockCheck.Equals(passedBlocks))
                    return true;
                else
                    return false;
            }
            catch (Exception e)
            {
                FSUtil.FSLog("writeBlocks error", e.ToString());
                return false;
            }
        }
        public String readBlocks(String passedBlocks)
        {
            //define desired output to server string.

            FSUtil.FSLog("readBlocks", passedBlocks);
            String output = "";
            //iterate through passed blocks
            String[] blocks = passedBlocks.Split(',');
            for (int z = 0; z < blocks.Length; z++)
            {
                // A non-numeric entry makes ParseInt throw, and nothing here catches it. An empty
                // passedBlocks does the same, since Split yields one empty entry.
                int intBlock = Java.Lang.Integer.ParseInt(blocks[z]);
                //read the coresponding rfid blocks
                intBlock = intBlock * 2;
                // Two one-word reads per caller block: block 37 reads words 74 and 75 and yields
                // "37=7B22 7300 " before spaces are removed.
                string block1 = readBlock(intBlock);
                string block2 = readBlock(intBlock + 1);
                //append our server output
                if (output != "")
                    output += ",";
                output = output + blocks[z] + "=" + block1 + block2;
            }
            // A single failed word read empties the whole result, and callers treat that as
            // failure.
            if (output.Contains("error"))
            {
                FSUtil.FSLog("readBlocks error", output);
                output = "";
            }
            output = output.Replace(" ", "");
            return output;
        }



        //End of Minime related code
    }
}

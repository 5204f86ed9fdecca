/*
 * Moves queued transactions from a local folder to the host server on two one-second timers and
 * keeps the device checked in. GetInstance builds the singleton, and filescan starts both timers.
 * The main timer sends periodic check-ins, handles an oversized log and posts one queued
 * transaction file per scan. The second timer publishes queue counts, runs remote camera captures
 * and forwards integration entries to their own URLs. Producers write files into TransDir through
 * queueTransaction, queueIntegrationTransaction or the byte-stream trio, and the timers later
 * consume and delete them, sharing static flags that guard against overlapping runs and carry
 * integration state from parsing to sending.
 */
using System;
using Android.Graphics;
using System.IO;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Text;
using System.Timers;
using Newtonsoft.Json;
using System.Threading;
using System.Text.RegularExpressions;
using fastJSON;

namespace Fish
{
    public class FSRemote
    {
        protected string _name;
        protected string _event_uuid;
        protected string _time_stamp;
        protected string _build_string;
        /// <summary>
        /// _timer drives _timer_Elapsed, which handles check-ins and transaction sends, and
        /// _timer_simple drives _timer_simple_Elapsed. Both are created in filescan and stopped by
        /// reset.
        /// </summary>
        protected System.Timers.Timer _timer;
        protected System.Timers.Timer _timer_simple;
        /// <summary>
        /// Counts main-timer ticks. A transaction scan runs once the count passes 1, which is
        /// roughly every second tick.
        /// </summary>
        private static int filescanInterval = 0;
        /// <summary>
        /// Tick counter for the second timer. Its work runs when the count passes 1, and the
        /// counter is then reset to 0.
        /// </summary>
        private static int controlCountReset = 0;
        /// <summary>
        /// Counts second-timer runs that find a non-empty queue. The queue size is logged on the
        /// 13th such run.
        /// </summary>
        public static int reportCountInterval = 0;
        public static int checkinInterval = 115; // start at 115 for immediate first checkin
        public static int _queueCount;
        protected int _regs;
        protected int _photos;
        protected string _last;
        protected string _top;
        private static FSRemote instance;
        private static FSFileManager files;
        private static FSApplication application;
        /// <summary>
        /// _processing and _processing2 are re-entry guards for the two timer callbacks.
        /// System.Timers events can fire on another thread while the previous tick is still
        /// sending, so a tick that finds its flag set returns at once.
        /// </summary>
        public static bool _processing = false;
        public static bool _processing2 = false;
        public static bool checkinsuccess = false;
        protected string lastFile = "";
        /// <summary>
        /// Used only to log when the host URL differs from the one used by the previous send.
        /// </summary>
        private static string lastUrl = "";
        public static bool needConfigList = false;
        public static int configPollRate = 300;
        public static bool sendingCheckins = false;
        private static bool firstCheckin = true;
        /// <summary>
        /// Check-in period in main-timer ticks. A check-in is sent when checkinInterval exceeds
        /// this value, so check-ins are 121 ticks apart, about two minutes.
        /// </summary>
        private static int checkinRate = 120;
        public static bool needExternalPhoto = false;
        public static bool externalCameraThreadRunning = false;
        /// <summary>
        /// integrationSend means an integration entry has been parsed into the static fields around
        /// it and still awaits a successful send. integrationSending marks a send in progress. The
        /// parsed fields persist across ticks, so a failed send is retried with the same values.
        /// </summary>
        public static bool integrationSend = false;
        public static bool integrationSending = false;
        public static string integrationType;
        public static string integrationUrl;
        public static string integrationData;
        string _remoteUUID; // generated on demand
        public static string integrationHeader;
        public static string integrationFilename;
        public static int integrationTimeout;

        // ip stuff
        public static string lastCheckinIP = "";
        /// <summary>
        /// Separator used to cut the public IP value out of the raw check-in response text.
        /// </summary>
        public static string[] ipCheck = { "public_ip\":" };

        public static bool viewReady = false;

        public static bool checkinreported = false;
        public static bool hardRestartRequest = false;
        /// <summary>
        /// When set, a scan that finds at least 20 queued entries bundles 20 of them into one bulk
        /// transaction.
        /// </summary>
        public static bool useBatch = false;
        /// <summary>
        /// Largest value seen for the timing taken in _timer_simple_Elapsed2. It is logged whenever
        /// it grows.
        /// </summary>
        public static long maxFileScan = 0;
        /// <summary>
        /// Millisecond timestamp of the last web view check-in. A value of 0 means none yet, and a
        /// gap over 20 s is logged.
        /// </summary>
        public static long lastWebviewCheckin = 0;
        /// <summary>
        /// Consecutive failed check-ins. Reaching 5 triggers a network reset unless a hold-off is
        /// active.
        /// </summary>
        public static int numCheckinFails = 0;
        /// <summary>
        /// Check-ins left before another network reset is allowed. It is set to 30 after a reset
        /// and lowered by one on each check-in attempt.
        /// </summary>
        public static int restartingNetwork = 0;
        public static bool chromaRecall = false;
        /// <summary>
        /// Last value built by getIPAddressEx: the local address, then " -- ", then the public
        /// address.
        /// </summary>
        public static string cachedIpAddress = "";
        public static int ipAddrTimer = 0;
        public static bool keyboardUp = false;
        /// <summary>
        /// Optional source of extra metadata. getMetadata adds its fixed keys on top of whatever
        /// this returns.
        /// </summary>
        public MetadataProviderDelegate metadataProvider;

        private FSRemote()
        {
        }

        /// <summary>
        /// The first call creates the singleton, fetches the file manager and application
        /// singletons and starts both timers through filescan. Later calls keep the existing
        /// instance and timers. They only rebuild the file manager's state and refresh the
        /// application settings.
        /// </summary>
        public static FSRemote GetInstance()
        {
            if (instance == null)
            {
                FSUtil.FSLog("FSRemote.GetInstance", "Building new instance.");
                instance = new FSRemote();
                files = FSFileManager.GetInstance();
                application = FSApplication.GetInstance();
                instance.filescan();
            }
            else
            {
                FSUtil.FSLog("FSRemote.GetInstance", "Refreshing instance variables.");
                files.reinit(); // throw away and rebuild files.
                application.refresh();
            }

            FSUtil.FSLog("FSRemote.GetInstance", "Returning instance.");
            return instance;
        }

        /// <summary>
        /// Both timers are stopped, so a later GetInstance starts the only ones that run.
        /// </summary>
        public static void reset()
        {
            // Both timer callbacks check instance for null first, so a tick already in flight
            // after this returns without doing any work.
            instance._timer.Stop();
            instance._timer_simple.Stop();
            instance = null;
        }

        public bool getCheckinsuccess()
        {
            return checkinsuccess;
        }
        /// <summary>
        /// Deletes every file in TransDir, whether it is a regular entry, an integration entry or
        /// an unfinished .tmp entry, before the file manager reinitialises its transaction state.
        /// </summary>
        public static void purgeQueue()
        {
            String[] fileNames = Directory.GetFiles(files.TransDir, "*.*");
            foreach (string item in fileNames)
            {
                File.Delete(item);
            }
            files.initTransactions();
        }
        /// <summary>
        /// Deletes only the first path Directory.GetFiles returns, if there is any, then
        /// reinitialises the file manager's transaction state.
        /// </summary>
        public static void purgeQueueTop()
        {
            String[] fileNames = Directory.GetFiles(files.TransDir, "*.*");
            if (fileNames.Length >= 1)
            {
                File.Delete(fileNames[0]);
            }
            files.initTransactions();
        }

        public Dictionary<string, object> getMetadata()
        {
            // Starts from the provider's dictionary when one is set. Dictionary.Add throws
            // ArgumentException on an existing key, so the provider must not return any of the
            // keys added below.
            Dictionary<string, object> metadata;

            if (metadataProvider != null)
            {
                metadata = metadataProvider(this);
            }
            else
            {
                metadata = new Dictionary<string, object>();
            }
            metadata.Add("remote_uuid", remoteUUID);
            metadata.Add("app_id", "");
            metadata.Add("client_name", "");
            metadata.Add("build_number", "");
            metadata.Add("device", "");
            metadata.Add("os", "");
            metadata.Add("configuration_hash", "");
            metadata.Add("event_uuid", "");
            metadata.Add("local_ip", FSUtil.localip);
            metadata.Add("timestamp", (FSUtil.UnixTimeStampNow()).ToString());

            return metadata;
        }

        /// <summary>
        /// Lazily loads the device id. On the first read it creates a new GUID and stores it in
        /// remote_uuid under DefaultRoot if that file is missing; otherwise it reads the stored id
        /// back. The id therefore stays the same across restarts while that file exists, and later
        /// reads return the cached value.
        /// </summary>
        public string remoteUUID
        {
            get
            {
                if (_remoteUUID == null)
                {
                    if (!File.Exists(files.DefaultRoot + "remote_uuid"))
                    {
                        _remoteUUID = Guid.NewGuid().ToString();
                        File.WriteAllText(files.DefaultRoot + "remote_uuid", _remoteUUID);
                    }
                    else
                    {
                        _remoteUUID = File.ReadAllText(files.DefaultRoot + "remote_uuid");
                    }
                }
                return _remoteUUID;
            }
        }
        public int QueueCount
        {
            get;
            set;
        }

        public System.Timers.Timer Timer
        {
            get;
            set;
        }
        public string Name
        {
            get;
            set;
        }
        public string Event_uuid
        {
            get;
            set;
        }
        public string Time_stamp
        {
            get;
            set;
        }
        public string Build_string
        {
            get;
            set;
        }
        public int Regs
        {
            get;
            set;
        }
        public int Photos
        {
            get;
            set;
        }
        public string Last
        {
            get;
            set;
        }
        public string Top
        {
            get;
            set;
        }

        /// <summary>
        /// Entry point of the main timer. It does nothing after reset or while HostUrl is empty.
        /// Any exception clears _processing, so the guard does not block later ticks.
        /// </summary>
        public static void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (instance == null) return;
            try
            {
                if (application.HostUrl != "")
                    _timer_Elapsed2(sender, e);
            }
            catch (Exception ex)
            {
                FSUtil.FSLog("timer exception", ex.ToString());
                _processing = false;
            }
        }

        /// <summary>
        /// Same pattern for the second timer. An exception clears both _processing2 and the camera
        /// flag, so later ticks are not blocked.
        /// </summary>
        public static void _timer_simple_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (instance == null) return;
            try
            {
                if (application.HostUrl != "")
                    _timer_simple_Elapsed2(sender, e);
            }
            catch (Exception ex)
            {
                _processing2 = false;
                externalCameraThreadRunning = false;
                FSUtil.FSLog("timer exception", ex.ToString());
            }
        }

        /// <summary>
        /// Runs its work on every second tick: the first tick raises the counter to 1 and skips,
        /// the second reaches 2 and does the work, then the counter returns to 0. If the previous
        /// run still holds _processing2, the counter is not reset, so the next tick tries again.
        /// </summary>
        public static void _timer_simple_Elapsed2(object sender, System.Timers.ElapsedEventArgs e)
        {
            if((++controlCountReset) > 1)
            {
                if (_processing2) return;
                _processing2 = true;

                if (chromaRecall)
                {
                    FSUtil.chromaKeyRecall();
                    chromaRecall = false;
                }
                // Current time in whole milliseconds. It is compared with lastWebviewCheckin and
                // used as the start of the timing below.
                double mils = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                FSUtil.backCount = 0;
                MainClass.setFBViewBackCount(0);
                controlCountReset = 0;

                if (lastWebviewCheckin != 0 && mils - lastWebviewCheckin > 20000) {
                    FSUtil.FSLog("timer", "web checkin fail");
                }

                if (((string)FSUtil.currentEvent["IntegrationIP"]) != "") FSUtil.integStatus["IntegrationIP"] = (string)FSUtil.currentEvent["IntegrationIP"];
                else FSUtil.integStatus["IntegrationIP"] = (string)FSUtil.currentEvent["IntegrationIP"];
                // Milliseconds elapsed since mils was taken a few statements above.
                long fileScanMils = (long)((DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) - mils);
                if (maxFileScan < fileScanMils)
                {
                    maxFileScan = fileScanMils;
                    FSUtil.FSLog("FSRemote", "new max filescan: " + maxFileScan);
                }

                String lastStatus;
                // Publishes the queue size under the Queue status key. refreshControl runs only
                // when IsEqual does not report "true" against the previous value, so an unchanged
                // count causes no refresh.
                if (files.getTransactionCount() <= 0) {
                    lastStatus = FSUtil.currentStatus.Get("Queue");
                    FSUtil.currentStatus.Set("Queue", "0");
                    if (FSUtil.currentStatus.IsEqual("Queue", lastStatus) != "true")
                            FSUtil.refreshControl(false);
                } else {
                    _queueCount = files.getTransactionCount();
                    lastStatus = FSUtil.currentStatus.Get("Queue");
                    FSUtil.currentStatus.Set("Queue", _queueCount.ToString());
                    if (FSUtil.currentStatus.IsEqual("Queue", lastStatus) != "true")
                        FSUtil.refreshControl(false);
                    // While items remain, the size is logged once every 13 runs, and each logging
                    // run resets the counter.
                    if (_queueCount > 0)
                        if ((++reportCountInterval) > 12){
                            FSUtil.FSLog("filescan:serverSendCount: ", _queueCount.ToString());
                            reportCountInterval = 0;
                        }
                    if (_queueCount == 0)
                        reportCountInterval = 0;
                }

                if (files.getIntegrationTransactionCount() <= 0) {
                    lastStatus = FSUtil.currentStatus.Get("Queue_Integration");
                    FSUtil.currentStatus.Set("Queue_Integration", "0");
                    if (FSUtil.currentStatus.IsEqual("Queue_Integration", lastStatus) != "true")
                            FSUtil.refreshControl(false);
                }
                // Publishes the current integration queue count in the same way as the main queue.
                lastStatus = FSUtil.currentStatus.Get("Queue_Integration");
                FSUtil.currentStatus.Set("Queue_Integration", files.getIntegrationTransactionCount().ToString());
                if (FSUtil.currentStatus.IsEqual("Queue_Integration", lastStatus) != "true")
                    FSUtil.refreshControl(false);

                // Send integration transactions first
                if (!integrationSend)
                {
                    // An entry is picked up only when none is pending, so integration entries go
                    // out one at a time. Each file holds JSON with the fields type, url, data,
                    // header and timeout, where timeout is a numeric string read with int.Parse.
                    string nextIntegrationTransaction = files.getNextIntegrationTransaction();
                    if (nextIntegrationTransaction != null)
                    {
                        string _nextCommand = File.ReadAllText(nextIntegrationTransaction);
                        FSUtil.FSLog("filescan:integrationSend: ", nextIntegrationTransaction + "  size: " + _nextCommand.Length);
                        try
                        {
                            IDictionary data = JSON.Instance.Parse(_nextCommand) as IDictionary;
                            integrationType = (string)data["type"];
                            integrationUrl = (string)data["url"];
                            integrationData = (string)data["data"];
                            integrationHeader = (string)data["header"];
                            integrationTimeout = int.Parse((string)data["timeout"]);
                            integrationSend = true;
                            integrationFilename = nextIntegrationTransaction;
                        }
                        catch (Exception ex)
                        {
                            // A malformed entry or a missing field lands here. integrationSend
                            // stays false, so nothing is sent on this run.
                            FSUtil.FSLog("integration queue parseError", ex.ToString());
                        }
                    }
                }

                if(needExternalPhoto)
                FSUtil.FSLog("needExtPhotoVars", "" + _processing2 + " " + externalCameraThreadRunning);
                // The capture runs synchronously on this timer thread, so the sends below wait
                // until it finishes. The running flag keeps a new request from starting another
                // capture meanwhile.
                if (needExternalPhoto && !externalCameraThreadRunning)
                {
                    needExternalPhoto = false;
                    FSUtil.FSLog("", "Remote camera thread started");
                    externalCameraThreadRunning = true;
                    if(FSUtil.remoteVideo){
                        FSUtil.GetVideoRemoteThread();
                    } else {
                        FSUtil.GetPictureRemoteThread();
                    }
                    FSUtil.FSLog("", "Remote camera thread complete");
                    externalCameraThreadRunning = false;
                }

                // Any non-empty reply counts as success and deletes the entry. An empty reply,
                // which any request failure returns, keeps integrationSend set, so the same parsed
                // entry is retried on the next run.
                if (integrationSend && !integrationSending)
                {
                    FSUtil.FSLog("", "Initiating integration send: " + integrationUrl + " " + integrationType + " " + integrationData);
                    try
                    {
                        integrationSending = true;
                        string resp = sendIntegrationTransaction(ref integrationUrl, ref integrationHeader, ref integrationType, ref integrationData, integrationTimeout);
                        if (resp != "")
                        {
                            integrationSending = false;
                            FSUtil.FSLog("", "integration send complete: " + resp);
                            integrationSend = false;
                            FSUtil.FSLog("", "integration send complete deleting: " + integrationFilename);
                            files.deleteIntegrationTransaction();
                        }
                    }
                    catch (Exception ex)
                    {
                        FSUtil.FSLog("", "integration send exception: " + ex.ToString());
                    }

                    // Cleared on every path, including exceptions, so a failed attempt can be
                    // retried.
                    integrationSending = false;
                }
                _processing2 = false;
            }
        }

        /// <summary>
        /// Walks all network interfaces, skipping any whose display name contains lo, tun or sit,
        /// and keeps the last address without a colon, which excludes IPv6 forms. The result goes
        /// to FSUtil.localip and the metadata. It is then combined with the public IP from the last
        /// check-in, quotes removed, as "local -- public"; either part is empty when unknown.
        /// </summary>
        public static string getIPAddressEx()
        {
            string ipaddr = "";
            Java.Util.IEnumeration nets = Java.Net.NetworkInterface.NetworkInterfaces;
            while (nets.HasMoreElements)
            {
                Java.Net.NetworkInterface netint = (Java.Net.NetworkInterface)nets.NextElement();
                var name = netint.DisplayName;
                if (!name.Contains("lo") && !name.Contains("tun") && !name.Contains("sit"))
                {
                    System.Collections.Generic.IList<Java.Net.InterfaceAddress> addrs = netint.InterfaceAddresses;
                    foreach (Java.Net.InterfaceAddress inetAddr in addrs)
                    {
                        // The text form of a Java InetAddress contains a slash before the address,
                        // and removing it leaves the address text.
                        var addr = (inetAddr.Address).ToString().Replace("/", "");
                        if (!addr.Contains(":"))
                        {
                            ipaddr = addr;
                        }
                    }
                }
            }
            FSUtil.localip = ipaddr;
            FSUtil.metadata["local_ip"] = FSUtil.localip;
                string cachedip = "";
            if (lastCheckinIP != "")
            {
                cachedip = lastCheckinIP;
                cachedip = cachedip.Replace("\"", "");
            }
            cachedIpAddress = ipaddr + " -- " + cachedip;
            return cachedIpAddress;
        }

        /// <summary>
        /// Reads the first 20 paths of a sorted list, so callers must pass at least 20. Callback
        /// entries move to call_ files and entries of 50,000 characters or more move to large_
        /// files, so both are still sent singly. The rest are packed, each under its original
        /// index, into one bulk_transactions command written to a bulk_ file named after the first
        /// packed entry. Slots for moved entries stay null, and packed originals are deleted only
        /// after the bulk file is written.
        /// </summary>
        public static void processLargeQueue(string[] fileNames)
        {
            FSUtil.FSLog("filescan", "process large queue: " + fileNames.Length);
            string[] arr = new string[20];
            string bigFN = "";
            string content;
            var processed = new string[20];
            int processedCount = 0;
            for (int loop = 0; loop < 20; loop++)
            {
                content = File.ReadAllText(fileNames[loop]);
                // Suppose a path ends in trans_<time>.col and its directory has no underscore.
                // Then tmp[1] is "<time>.col", so the new names become call_<time>.col,
                // bulk_<time>.col or large_<time>.col. None of these starts with trans_, so the
                // trans_*.col batch scan never picks them up again.
                string[] tmp = fileNames[loop].Split('_');
                string tmpfn = tmp[1];
                string[] testbulk = content.Split(';');
                if (testbulk[0].Contains("callback"))
                {//do not bulk
                    string callbackname = "call_" + tmpfn;
                    File.WriteAllText(files.TransDir + callbackname, content);
                    File.Delete(fileNames[loop]);
                    FSUtil.FSLog("filescan", "writing: " + callbackname);
                }
                else
                {
                    if (content.Length < 50000)
                    {
                        arr[loop] = content;
                        if (bigFN == "")
                            bigFN = "bulk_"+tmpfn;
                        processed[processedCount] = fileNames[loop];
                        processedCount++;
                    }
                    else
                    {
                        string heavyname = "large_" + tmpfn;
                        File.WriteAllText(files.TransDir + heavyname, content);
                        File.Delete(fileNames[loop]);
                        FSUtil.FSLog("filescan", "writing: " + heavyname);
                    }
                }
            }
            if (processedCount > 0)
            {
                IDictionary commandMap = new Dictionary<string, string>();
                string jsonarray = JSON.Instance.ToJSON(arr, false);
                commandMap["payload"] = jsonarray;

                string compressedCommand = JSON.Instance.ToJSON(commandMap, false);
                // ToJSON stores the array text as a quoted string. Dropping the quote before "["
                // and the one after "]" makes payload appear as an array in the command text.
                compressedCommand = compressedCommand.Replace("\"[", "[");
                compressedCommand = compressedCommand.Replace("]\"", "]");
                FSCommand cmd = new FSCommand();
                cmd.Arguments(compressedCommand);
                cmd.Command = "bulk_transactions";
                cmd.metadata = FSUtil.getmetadata();
                string jsonconvert = cmd.toJSON();
                FSUtil.FSLog("filesscan", "writing bulk file: " + files.TransDir + bigFN);
                FSUtil.FSLog("filesscan", "writing bulk cmd: " + jsonconvert);
                File.WriteAllText(files.TransDir + bigFN, jsonconvert);
                for (int i = 0; i < processedCount; i++)
                {
                    FSUtil.FSLog("filesscan", "deleting: " + processed[i]);
                    File.Delete(processed[i]);
                }
                jsonconvert = null;
                cmd = null;
                // A forced full collection, then pending finalizers, then a second full collection
                // release the large strings built above.
                System.GC.Collect(System.GC.MaxGeneration, GCCollectionMode.Forced);
                System.GC.WaitForPendingFinalizers();
                System.GC.Collect(System.GC.MaxGeneration, GCCollectionMode.Forced);
            }
        }

        /// <summary>
        /// Main-timer work: a check-in every checkinRate ticks, then a transaction scan every
        /// second tick. Both steps are skipped when HostUrl contains the fixed host fragment tested
        /// here.
        /// </summary>
        public static void _timer_Elapsed2(object sender, System.Timers.ElapsedEventArgs e)
        {

            if (_processing)
                return;
            _processing = true;

            // handle checkIn - now with ability to disable
            if ((++checkinInterval) > checkinRate && !application.HostUrl.Contains("encoder.torvenor"))
            {
                // checkinInterval starts at 115 and must exceed 120, so the first check-in goes
                // out on the sixth tick, about 6 s after start. Afterwards the counter restarts at
                // 0, and the next check-in comes 121 ticks later.
                checkinInterval = 0;
                FSUtil.FSLog("checking url", application.HostUrl);
                string _compressedCommand2 = FSUtil.generateCheckin();
                // When sendingCheckins is off, nothing is sent, and checkinsuccess is simply set
                // to true.
                if (sendingCheckins)
                {
                    getIPAddressEx();
                    var response2 = sendTransaction(ref _compressedCommand2, 30000);
                    // Only a reply containing ": true" counts as success, and an empty reply from
                    // a network error fails this test.
                    if (!response2.Contains(": true"))
                    {
                        checkinsuccess = false;
                        checkinRate = 120;
                        // Setting the counter back to 115 retries the check-in about 6 ticks later
                        // instead of after the full period.
                        checkinInterval = 115;
                        checkinreported = false;

                        numCheckinFails++;
                        FSUtil.FSLog("numCheckinFails", numCheckinFails + " restartingNetwork: "+restartingNetwork);
                        // restartingNetwork falls by one per check-in attempt, so at least 30
                        // further attempts pass after a reset before another one. Example: five
                        // straight failures with restartingNetwork at 0 call resetNetwork, zero
                        // the failure count and set the hold-off to 30.
                        if (restartingNetwork > 0)
                        {
                            restartingNetwork--;
                        }
                        if (numCheckinFails >= 5 && restartingNetwork == 0)
                        {
                            FSUtil.FSLog("sendTransaction", "reset network");
                            numCheckinFails = 0;
                            MainClass.resetNetwork();
                            restartingNetwork = 30;
                        }

                    }
                    else
                    {
                        numCheckinFails = 0;
                        if (restartingNetwork > 0)
                            restartingNetwork--;
                        if (firstCheckin)
                        {
                            firstCheckin = false;
                        }
                        if (!checkinsuccess)
                        {
                            FSUtil.FSLog("sending: ", "check_in - succeed");
                            checkinreported = false;
                        }
                        checkinsuccess = true;

                        if (response2.Contains("public_ip"))
                        {
                            // Takes the text after the separator up to the next comma. For
                            // "public_ip": "x", ... that text is space, quote, x, quote, so the
                            // leading space and the quotes are kept; getIPAddressEx removes the
                            // quotes later.
                            var pubip = response2.Split(ipCheck, StringSplitOptions.None)[1].Split(',')[0];
                            FSUtil.FSLog("found ip", pubip);
                            lastCheckinIP = pubip;
                        }

                        // Pulls the config hash from a "client_zip_hash": "<word characters>"
                        // pair. When it differs from the event's clientZip_hash, the script layer
                        // is asked to run updateNotification.
                        Regex reg = new Regex("\"client_zip_hash\": \"(?<hash>\\w+?)\"");

                        if (reg.IsMatch(response2))
                        {
                            Match matches = reg.Match(response2);
                            if ((string)FSUtil.currentEvent["clientZip_hash"] != matches.Groups["hash"].Value)
                            {
                                FSUtil.FSLog("config hash", "current hash = " + FSUtil.currentEvent["clientZip_hash"] + ", new hash = " + matches.Groups["hash"].Value);
                                FSUtil.FSLog("config hash", "Notifying javascript layer of config change.");
                                MainClass.jsCall("updateNotification();");
                            }
                        }
                    }
                }
                else
                    checkinsuccess = true;


                // Checked only on check-in ticks. Once the log file passes 250,000 bytes, it is
                // uploaded when check-ins are on and then purged either way.
                System.IO.FileInfo finfo = new System.IO.FileInfo(files.LogFile);
                long flen = finfo.Length;

                if (flen > 250000)
                {
                    if (sendingCheckins)
                        FSUtil.uploadLog();
                    FSUtil.purgeLog();
                    System.GC.Collect(0);
                    FSUtil.FSLog("FSRemote garbage - post log upload", System.GC.GetTotalMemory (false).ToString());
                }
            }

            // Scans every second tick, or at once when FSUtil.bypass or generateLoad is set.
            // bypass is cleared inside, so it triggers a single early scan.
            if ((++filescanInterval) > 1 || FSUtil.bypass || FSUtil.generateLoad)
                if (!application.HostUrl.Contains("encoder.torvenor"))
                {
                    filescanInterval = 0;
                    string responsecode = "ok";
                    FSUtil.bypass = false;

                    // In batch mode (tap tower) 20 or more queued entries are bundled by
                    // processLargeQueue, and the folder is scanned again for the new files.
                    if (useBatch && files.getTransactionCount() >= 20)
                    {
                        // Sorting by name puts the oldest entries, which have the smallest
                        // file-time stamps, first. The listed count is checked again because
                        // processLargeQueue needs at least 20 paths.
                        string[] queued = Directory.GetFiles(files.TransDir, "trans_*.col");
                        Array.Sort(queued);
                        if (queued.Length >= 20)
                        {
                            processLargeQueue(queued);
                            files.initTransactions();
                        }
                    }

                    // Only one queued file is sent per scan. A file that is not deleted below
                    // stays queued and is sent again on a later scan.
                    string fn = files.getNextTransaction();
                    if (fn != null)
                    {
                        FSUtil.FSLog("filescan:serverSendFilename: ", fn);

                        string _compressedCommand = System.IO.File.ReadAllText(fn);
                        FSUtil.FSLog("filescan:serverSendFilename: ", fn + "  size: " + _compressedCommand.Length);

                        // An empty file is dropped without sending a request.
                        if (_compressedCommand.Length == 0)
                        {
                            files.deleteTransaction();
                            _processing = false;
                            return;
                        }
                        int sendtimeout;
                        // Commands over 2,000,000 characters get a 120 s timeout, and all others
                        // get 90 s.
                        if (_compressedCommand.Length > 2000000)
                            sendtimeout = 120000;
                        else sendtimeout = 90000;
                        // A callback entry has the form "callback: name;payload". After the prefix
                        // is removed, callbackParts[0] is the script function name and
                        // callbackParts[1], the whole rest with any further ';', is sent.
                        string[] callbackParts = _compressedCommand.Split(new char[] { ';' }, 2);
                        bool hasCallback = false;

                        if (callbackParts[0].Contains("callback: "))
                        {
                            callbackParts[0] = callbackParts[0].Replace("callback: ", "");
                            hasCallback = true;
                            FSUtil.FSLog("asdf", "callback[0]: " + callbackParts[0]);
                            FSUtil.FSLog("asdf", "callback[1]: " + callbackParts[1]);
                            responsecode = sendTransaction(ref callbackParts[1], sendtimeout);
                        }
                        else
                        {
                            responsecode = sendTransaction(ref _compressedCommand, sendtimeout);
                        }
                        // The entry is deleted on success and also when the server reports an
                        // exception or a parse error, so the timer does not resend it. An empty
                        // reply, from a network failure or while reconnecting, keeps the entry
                        // queued. The 404 reply built by sendTransaction matches none of these
                        // markers, so that entry stays queued as well.
                        if (responsecode.Contains("Oops,") || responsecode.Contains("threw an exception") || responsecode.Contains("json_parse_error") || responsecode.Contains("ParseError") ||
                            (responsecode != "" && responsecode.Contains("\"success\":\"true\"")))
                        {
                            files.deleteTransaction();
                            // The first record_visit_batch reply records whether the server
                            // supports it: "false" if the server threw an exception, otherwise
                            // "true". Once the key exists, support is not probed again.
                            if (_compressedCommand.Contains("record_visit_batch") && !FSUtil.currentEvent.Contains("supports_visit_batch"))
                            {
                                if (responsecode.Contains("threw an exception"))
                                {
                                    FSUtil.currentEvent["supports_visit_batch"] = "false";
                                    FSUtil.FSLog("FSRemote", " server doesn't support visit batch");
                                }
                                else
                                {
                                    FSUtil.currentEvent["supports_visit_batch"] = "true";
                                    FSUtil.FSLog("FSRemote", " server does support visit batch");
                                }
                            }
                        }
                        // The callback runs only for a reply that has a result field and no error
                        // marker.
                        if (responsecode.Contains("\"result\": ") && !responsecode.Contains("threw an exception") && !responsecode.Contains("Oops,") && !responsecode.Contains("ParseError"))
                        {
                            if (hasCallback)
                            {
                                string callbackArgument = null;
                                try
                                {
                                    callbackArgument = toScriptArgument(responsecode);
                                }
                                catch (JsonException ex)
                                {
                                    FSUtil.FSLog("FSRemote", "callback response parse error: " + ex.Message);
                                }
                                if (callbackArgument != null)
                                    MainClass.jsCall(callbackParts[0] + "(" + callbackArgument + ");");
                            }
                        }
                        // Drops the reference to a command over 1,000,000 characters before
                        // collecting.
                        if (_compressedCommand.Length > 1000000)
                        {
                            _compressedCommand = null;
                            System.GC.Collect();
                        }
                        FSUtil.FSLog("FSRemote garbage", System.GC.GetTotalMemory (false).ToString());
                    }
                }
                // Runs on every tick and forces a collection when managed memory passes 15,000,000
                // bytes.
                if(System.GC.GetTotalMemory(false) > 15000000) {
                    System.GC.Collect();
                }
            _processing = false;
        }

        private static string toScriptArgument(string json)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
            {
                Newtonsoft.Json.Linq.JToken token = Newtonsoft.Json.Linq.JToken.ReadFrom(reader);
                return JsonConvert.SerializeObject(token, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
            }
        }

        /// <summary>
        /// Creates and starts both 1,000 ms timers. GetInstance calls this only when it builds a
        /// new instance.
        /// </summary>
        public void filescan()
        {
            _timer = new System.Timers.Timer();
            _timer.Interval = 1000;
            _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
            _timer.Enabled = true;
            _timer_simple = new System.Timers.Timer();
            _timer_simple.Interval = 1000;
            _timer_simple.Elapsed += new ElapsedEventHandler(_timer_simple_Elapsed);
            _timer_simple.Enabled = true;
            firstCheckin = true;
            FSUtil.FSLog("filescan: ", "timer start");
            if (!Directory.Exists(files.TransDir))
                FSUtil.FSLog("filescan: ", "no transaction dir");
        }

        /// <summary>
        /// Whole seconds since the Unix epoch in UTC, cast to int.
        /// </summary>
        public static string getTime()
        {
            string time = ((int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();

            return time;
        }
        /// <summary>
        /// UTC file time, in 100-nanosecond ticks since 1601, as decimal text. Queue names built
        /// from it sort in time order as strings while their digit counts match, and the sort
        /// before bundling relies on this.
        /// </summary>
        public static string getTimeFile()
        {
            string time_file = System.DateTime.UtcNow.ToFileTime().ToString();

            return time_file;
        }

        /// <summary>
        /// Writes the command to a new trans_&lt;time&gt;.col file in TransDir and registers it
        /// with the file manager. Two calls in the same file-time tick produce the same name, and
        /// File.WriteAllText replaces the first file's content.
        /// </summary>
        public static void queueTransaction(ref string cmd)
        {
            string tempfn = files.TransDir + "trans_" + getTimeFile() + ".col";
            FSUtil.FSLog("queueTransaction", "Queueing transaction to " + files.TransDir + " fn: " + tempfn);
            File.WriteAllText(tempfn, cmd);
            files.AddTransaction(tempfn);
        }

        /// <summary>
        /// Same as queueTransaction but uses the .int extension and registers the file as an
        /// integration entry, which the second timer then picks up.
        /// </summary>
        public static void queueIntegrationTransaction(ref string cmd)
        {
            string tempfn = files.TransDir + "trans_" + getTimeFile() + ".int";
            FSUtil.FSLog("queueIntegrationTransaction", "Queueing transaction to " + files.TransDir + " fn: " + tempfn);
            File.WriteAllText(tempfn, cmd);
            files.AddIntegrationTransaction(tempfn);
        }

        /// <summary>
        /// Starts a streamed write into a .tmp file held open with FileShare.None, so no other open
        /// can reach it mid-write. The caller must pass the returned stream to
        /// queueTransactionBytesCont for further chunks and finally to queueTransactionBytesEnd.
        /// </summary>
        public static FileStream queueTransactionBytesStart(ref byte[] cmd)
        {
            string tempfn = files.TransDir + "trans_" + getTimeFile() + ".tmp";
            FSUtil.FSLog("queueTransactionBytesStart", "Queueing transaction to " + files.TransDir + " fn: " + tempfn);
            FileStream fs = new System.IO.FileStream(tempfn, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.None);
            fs.Write(cmd, 0, cmd.Length);

            return fs;
        }

        public static void queueTransactionBytesCont(ref byte[] cmd, FileStream fs)
        {
            fs.Write(cmd, 0, cmd.Length);
        }

        /// <summary>
        /// Writes the last chunk, closes the stream and renames the .tmp file to .col. Only then is
        /// the file registered, so it is queued only once complete.
        /// </summary>
        public static void queueTransactionBytesEnd(ref byte[] cmd, FileStream fs)
        {
            fs.Write(cmd, 0, cmd.Length);

            string from = fs.Name;
            fs.Close();

            string to = from.Replace(".tmp", ".col");

            FSUtil.FSLog("queueTransactionBytesEnd", from + " to: " + to);
            File.Move(from, to);

            files.AddTransaction(to);
        }

        /// <summary>
        /// WebClient-based sender that encodes the command as ASCII, so any non-ASCII character is
        /// sent as "?". Failures return an empty string, except a 404, which returns a small result
        /// object.
        /// </summary>
        public static string sendTransactionOld(ref string command, int timeout = 0)
        {
            WebClientEx client = new WebClientEx();
            if (timeout != 0)
            {
                client.Timeout = timeout;
            }

            byte[] t;
            byte[] r;
            FSApplication inst = FSApplication.GetInstance();
            string responseString = String.Empty;

            try
            {
                t = System.Text.Encoding.ASCII.GetBytes(command);

                client.Headers.Add("Content-Type", "application/json");

                if (lastUrl != inst.HostUrl)
                {
                    FSUtil.FSLog("sendTransaction change url", inst.HostUrl);
                    lastUrl = inst.HostUrl;
                }

                FSUtil.FSLog("sendTransaction", command);

                r = client.UploadData(inst.HostUrl, "POST", t);
                responseString = System.Text.Encoding.UTF8.GetString(r);
                if (!FSUtil.transactionEncryption)
                    FSUtil.FSLog("sendTransaction response", responseString);
            }
            catch (Exception ex)
            {
                FSUtil.FSLog("sendTransaction exception", ex.ToString());

                if (ex.ToString().Contains("The remote server returned an error: (404) Not Found."))
                {
                    responseString = "{\"result\": {\"error: 404\"}}";
                }
                else
                {
                    responseString = "";
                }
            }
            client.Dispose();
            t = null;
            r = null;
            if (command.Length > 1000000)
                System.GC.Collect();
            return responseString;
        }

        /// <summary>
        /// Posts the command as UTF-8 JSON to HostUrl and returns the reply text. While
        /// FSUtil.reconnectingInternet is set, it returns an empty string without sending. Any
        /// failure also returns an empty string, except a 404, which yields {"result": {"error:
        /// 404"}} instead.
        /// </summary>
        public static string sendTransaction(ref string command, int timeout = 0)
        {
            if (FSUtil.reconnectingInternet)
                return "";

            byte[] t;
            FSApplication inst = FSApplication.GetInstance();
            FSUtil.FSLog("sendTransaction command", command);
            string responseString = String.Empty;

            try
            {
                t = System.Text.Encoding.UTF8.GetBytes(command);

                if (lastUrl != inst.HostUrl)
                {
                    FSUtil.FSLog("sendTransaction change url", inst.HostUrl);
                    lastUrl = inst.HostUrl;
                }

                System.Net.WebRequest req = System.Net.WebRequest.Create(inst.HostUrl);

                req.Method = "POST";
                req.ContentLength = t.Length;
                req.ContentType = "application/json";
                // A timeout of 0 keeps the WebRequest default.
                if (timeout != 0)
                    req.Timeout = timeout;

                using (Stream os = req.GetRequestStream())
                    os.Write(t, 0, t.Length);

                FSUtil.FSLog("sendTransaction", command);

                using (System.Net.WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                    responseString = sr.ReadToEnd();

                if (!FSUtil.transactionEncryption)
                    FSUtil.FSLog("sendTransaction response", responseString);
            }
            catch (Exception ex)
            {
                FSUtil.FSLog("sendTransaction exception: " + inst.HostUrl, ex.ToString());

                if (ex.ToString().Contains("The remote server returned an error: (404) Not Found."))
                {
                    responseString = "{\"result\": {\"error: 404\"}}";
                }
                else
                {
                    responseString = "";
                }
            }
            t = null;
            // Collects after very large commands, those over 1,000,000 characters.
            if (command.Length > 1000000)
                System.GC.Collect();
            return responseString;
        }

        /// <summary>
        /// Like sendTransaction, but posts pre-encoded bytes through WebClientEx. Every failure,
        /// 404 included, returns an empty string.
        /// </summary>
        public static string sendTransactionBytes(ref byte[] command, int timeout = 0)
        {
            WebClientEx client = new WebClientEx();
            if (timeout != 0)
            {
                client.Timeout = timeout;
            }

            byte[] r;
            FSApplication inst = FSApplication.GetInstance();
            string responseString = String.Empty;

            try
            {
                client.Headers.Add("Content-Type", "application/json");

                if (lastUrl != inst.HostUrl)
                {
                    FSUtil.FSLog("sendTransaction change url", inst.HostUrl);
                    lastUrl = inst.HostUrl;
                }

                r = client.UploadData(inst.HostUrl, "POST", command);
                responseString = System.Text.Encoding.UTF8.GetString(r);
                if (!FSUtil.transactionEncryption)
                    FSUtil.FSLog("sendTransaction response", responseString);
            }
            catch (Exception ex)
            {
                FSUtil.FSLog("sendTransaction exception", ex.ToString());
                responseString = "";
            }
            client.Dispose();
            r = null;
            if (command.Length > 1000000)
                System.GC.Collect();
            return responseString;
        }

        /// <summary>
        /// Posts the command as ASCII JSON to a fixed RPC address instead of HostUrl. Any failure
        /// returns an empty string, and the exception is not logged.
        /// </summary>
        public static string sendDeviceConfigTransaction(string command)
        {
            System.Net.WebClient client = new System.Net.WebClient();

            byte[] t;
            byte[] r;
            string responseString = string.Empty;

            try
            {
                t = System.Text.Encoding.ASCII.GetBytes(command);
                client.Headers.Add("Content-Type", "application/json");

                r = client.UploadData("http://htc.torvenor.example/module/client/rpc", "POST", t);
                responseString = System.Text.Encoding.UTF8.GetString(r);
            }
            catch
            {
                responseString = "";
            }

            return responseString;
        }

        public static string sendIntegrationTransaction(ref string url, ref string header, ref string type, ref string data, int timeout = 0)
        {
            WebClientEx client = new WebClientEx();
            if (timeout != 0)
            {
                client.Timeout = timeout;
                FSUtil.FSLog("sendIntegrationTransaction", "set timeout to " + timeout);
            }

            byte[] t;
            byte[] r;
            string responseString = string.Empty;

            try
            {
                t = System.Text.Encoding.UTF8.GetBytes(data);

                if (header == "") client.Headers.Add("Content-Type", "application/json");
                else client.Headers.Add("Content-Type", header);

                string useMethod = type;
                if (useMethod == "") useMethod = "POST";
                string useUrl = url;
                if (!useUrl.Contains("http://") && !useUrl.Contains("https://"))
                    useUrl = "http://" + url;

                FSUtil.FSLog("sendIntegrationTransaction", "url :" + useUrl);
                r = client.UploadData(useUrl, useMethod, t);
                responseString = System.Text.Encoding.UTF8.GetString(r);
                FSUtil.FSLog("sendIntegrationTransaction response", responseString);
            }
            catch (Exception ex)
            {
                FSUtil.FSLog("sendIntegrationTransaction exception", ex.ToString());
                responseString = "";
            }

            client.Dispose();
            t = null;
            r = null;
            return responseString;
        }

        public string toJSON()
        {
            return "";
        }

        public static void checkIn()
        {

        }
        public static void checkInBack()
        {

        }

        public void createServerTransaction(string command, NameValueCollection arguments)
        {

        }

        public void registerCallback()
        {

        }
    }

}

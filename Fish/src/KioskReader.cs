/*
 * Keeps one TCP connection to an RFID reader and runs it from a single background loop. Each pass
 * reads what has arrived, splits it into lines, passes tag reports to the UI or the page, and
 * moves any HF block read or write job on by one step. It also sends queued commands, watches
 * heartbeats to decide when to reconnect, and can mix simulated tag reports into the incoming
 * lines. Callers on other threads share the static fields with the loop, and queued commands are
 * guarded by sendLock. A connection is set up in two steps: restartService schedules it, the loop
 * connects 15 s later, and the init commands then go out one at a time until a METADATA2 line
 * arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Threading;

namespace Fish
{
/// <summary>
/// Nearly all state is static, so every object shares one connection, one command queue and one
/// simulation. GetInstance hands out one lazily created object, though the constructor is public.
/// </summary>
public class KioskReader
{
    
    /// <summary>
    /// connectReader resolves readerIP by DNS and connects to the first returned address on
    /// readerPort.
    /// </summary>
    public static string readerIP = "127.0.0.1";
    public static int readerPort = 2020;
    /// <summary>
    /// Outgoing command queue. sendKioskCommand fills it from any thread and the run loop sends
    /// from its head. reconnectReader replaces it with an empty collection, which drops anything
    /// still pending.
    /// </summary>
    public static StringCollection commands = new StringCollection();
    /// <summary>
    /// Guards adds to and removals from commands.
    /// </summary>
    static Object sendLock = new Object();
    public static ArrayList queueArray;
    /// <summary>
    /// Lines gathered in one pass for the page during zone management, each followed by "-%%-". It
    /// is emptied at the end of every pass, whether or not it was delivered.
    /// </summary>
    public static String queueStr = "";
    /// <summary>
    /// Received text that does not yet end in a line break, with breaks stored as "-n-". It is
    /// carried across reads until the rest of the line arrives.
    /// </summary>
    public static String rawMessageString = "";
    public static int counter = 0;
    public static int counterTest = 6;
    public static int hfCount = 0;
    /// <summary>
    /// readOrWriteBlock issues block commands only while this is true.
    /// </summary>
    public static bool hfMode = true;
    public static bool requestReconnect = false;
    /// <summary>
    /// Block list for the current HF job, separated by commas. In write mode each entry is
    /// "block=hex value". readOrWriteBlock strips quotes from it before use.
    /// </summary>
    public static string blocks = "";
    /// <summary>
    /// Set while a block read or write has been sent and its reply is still pending.
    /// </summary>
    public static bool waitingForRW = false;
    /// <summary>
    /// Set when an HF tag id is latched in lastTag, so that a block job can run on it.
    /// </summary>
    public static bool foundTag = false;
    public static string lastTag = "";
    /// <summary>
    /// Set while an "HF READ" poll is outstanding. It is cleared by the next line that contains "HF
    /// READ".
    /// </summary>
    public static bool waitingForRead = false;
    public static string []writeArray = { "32323338", "32323331", "32323336", "32323337" };
    public static int memCollectTimer = 0;
    /// <summary>
    /// Milliseconds the loop sleeps on each pass.
    /// </summary>
    public	static int scanInterval = 250;
    /// <summary>
    /// Complete lines staged for processing in the current pass.
    /// </summary>
    public static string messageStaged;
    public static Random simRandom;
	/// <summary>
	/// Simulation settings stored as strings. They are parsed with Convert.ToInt32 when used, so
	/// the timing entries must hold whole numbers of milliseconds.
	/// </summary>
	public static System.Collections.IDictionary simulation = new System.Collections.Generic.Dictionary<string, string>();
	public static bool simulationStart = false;
    public static int simulationTime = 0;
    public static int simulationStopTime = 0;
    /// <summary>
    /// Simulation time in ms at which the next long-reach event is due. The next short-reach event
    /// uses nextShortReachTime the same way.
    /// </summary>
    public static int nextLongReachTime = 0;
    public static int nextShortReachTime = 0;
    public static string currentSimShortReach;
    public static string currentSimLongReach;
    /// <summary>
    /// Fake reader lines. "%%" is replaced by a simulated tag id, and the result is parsed like a
    /// real report. The long-reach template gives two reports per tag.
    /// </summary>
    public static string simMessageLongReachTemplate = "[2013-12-07T18:14:45.030]@%%,A1,1,96-n-[2013-12-07T18:14:45.069]@%%,A2,1,96-n-";
    public static string simMessageShortReachTemplate = "[2013-12-07T18:14:45.030]@%%,A4,1,96-n-";
    public static int simStepSize = scanInterval;
    /// <summary>
    /// Set by stepSimulation and cleared once the run loop has appended the short-reach report to a
    /// batch.
    /// </summary>
    public static bool simShortReachOneShot = false;
    /// <summary>
    /// Long-reach tags currently in range. Each one is reported again with every staged batch until
    /// its stopTime.
    /// </summary>
    public static List<LongReachTag> simActiveLongTags = new List<LongReachTag>();
    /// <summary>
    /// Wall-clock ms at which the simulation started. A value of 0 means stepSimulation still has
    /// to initialise.
    /// </summary>
    public static long simStartTicks = 0;
    public static string[] messages;
    /// <summary>
    /// Set by run. connectReader queues its init commands through it.
    /// </summary>
    public static KioskReader myInstance;
    /// <summary>
    /// Heartbeat lines counted in the current 20 s check window. nonheart counts the other traffic.
    /// Both are reset after each check.
    /// </summary>
    public static int heartbeatCount = 10;
    /// <summary>
    /// 0 until the first line after a (re)connect. After that it marks the start of the current 20
    /// s check window.
    /// </summary>
    public static long lastCheckTime = 0;
    public static long currentTime;
    /// <summary>
    /// While sequenceCommands is true, the loop sends one queued command at a time.
    /// sequencedCommandOutstanding holds that command's send time in ms, or 0 when no reply is
    /// awaited.
    /// </summary>
    public static bool sequenceCommands = false;
    public static long sequencedCommandOutstanding = 0;
    /// <summary>
    /// Tracked by sendCommand so that redundant RFID AUTO and SELECTDATALEN 0 commands are dropped.
    /// </summary>
    public static bool inRfidAuto = false;
    public static bool inSelectedTag = false;
    /// <summary>
    /// Number of consecutive sequenced commands that waited more than 7 s.
    /// </summary>
    public static int timedOutCommands = 0;
    /// <summary>
    /// Time in ms at which a deferred reconnect was scheduled, or 0 when none is. While it is
    /// non-zero, queued commands stay unsent.
    /// </summary>
    public static long restartWaitTime = 0;
    public static int nonheart = 0;
    /// <summary>
    /// Set after the UHF test has sent RFID AUTO because a window had no traffic. A second such
    /// window in a row then requests a reconnect.
    /// </summary>
    public static bool requestedAutoAuto = false;
    public static bool uhfTestEnabled = false;
    /// <summary>
    /// Index into blocks for the current job, and the "block=value" results gathered so far.
    /// </summary>
    public static int blockIndex = 0;
    public static string blockStrMulti = "";
    /// <summary>
    /// Loop passes since the last non-heartbeat line while an RFID request is pending. Above 12 the
    /// HF job is abandoned.
    /// </summary>
    public static int hfmsgcount = 0;
    public static bool lowLevelInit = false;
    /// <summary>
    /// Last block command sent. A "Stop radiating" line triggers recovery only while this is
    /// non-empty.
    /// </summary>
    public static string lastKioskCmd = "";
    public static int processRadError = 0;
    public static bool nativeUI = false;
    /// <summary>
    /// Non-blocking socket to the reader. connectReader replaces it on every connect.
    /// </summary>
    public static System.Net.Sockets.Socket mSocketChannel;

    private static KioskReader instance;

    /// <summary>
    /// Creates the shared object on the first call and returns the same object on every later call.
    /// </summary>
    public static KioskReader GetInstance()
    {
        
        if(instance == null)
        {
            FSUtil.FSLog("KioskReader.GetInstance", "Building new instance.");
            instance = new KioskReader();
        }
        
        FSUtil.FSLog("KioskReader.GetInstance", "Returning instance."); 
        
        return instance;
    }

	Thread input = null;
	
    public KioskReader()
    {
		
	}

    /// <summary>
    /// Only queues the command; the run loop sends it on a later pass. Several commands may be
    /// joined with "%%", because sendCommand splits them.
    /// </summary>
    public void sendKioskCommand(String cmd)
    {
        lock (sendLock)
        {
            commands.Add(cmd);
        }
    }

    /// <summary>
    /// Same queueing as sendKioskCommand, for callers that hold no instance.
    /// </summary>
    public static void sendKioskCommand2(String cmd)
    {
        lock (sendLock)
        {
            commands.Add(cmd);
        }
    }

    //Actually Begins the thread
    public void start()
    {
		// A second call starts no second loop; it asks the running loop to reconnect instead.
		if(input != null)
		{
			requestReconnect = true;
			return;
		}	
		input = new Thread(run);
		input.Priority = ThreadPriority.AboveNormal;
		input.Start();
    }

    public static void stopSimulation()
    {
        simulationStart = false;
        // As when the simulation ends by itself, its long-reach tags stop being reported.
        simActiveLongTags.Clear();
        FSUtil.FSLog("KioskReader", "simulation stop...");
    }

    public static void enableUhfTest()
    {
        uhfTestEnabled = true;
    }

    public static void disableUhfTest()
    {
        uhfTestEnabled = false;
    }    
    
    /// <summary>
    /// Stores the settings exactly as given, with no parsing or checks. Clearing simStartTicks
    /// makes the next stepSimulation draw fresh timings, so calling this during a run restarts its
    /// clock. Tags that are already active are kept.
    /// </summary>
    public static void startSimulation(string durationZoneSimulation, string baseLongReach, string minTimeLongReach, string maxTimeLongReach, string minDwellLongReach, string maxDwellLongReach, string baseShortReach, string minTimeShortReach, string maxTimeShortReach)
    {
        FSUtil.FSLog("KioskReader", "Starting zone simulation: " + durationZoneSimulation + " " + minTimeShortReach);
        simulation["duration"] = durationZoneSimulation;
        simulation["baseLongReach"] = baseLongReach;
        simulation["minTimeLongReach"] = minTimeLongReach;
        simulation["minTimeShortReach"] = minTimeShortReach;
        simulation["minDwellLongReach"] = minDwellLongReach;
        simulation["maxDwellLongReach"] = maxDwellLongReach;
        simulation["maxTimeLongReach"] = maxTimeLongReach;
        simulation["maxTimeShortReach"] = maxTimeShortReach;        
        simulation["baseShortReach"] = baseShortReach;
        simulationTime = 0;
        simStartTicks = 0;
        simulationStart = true;
    }
    
    /// <summary>
    /// Runs forever on the reader thread. It assumes sendKioskCommand callers and the simulation
    /// only touch shared state between its passes.
    /// </summary>
    public void run()
    {
        // In native UI mode the loop behaves as if a tag request were always pending, in tag mode.
        if(nativeUI)
        {
            FSUtil.rfidPending = true;
            FSUtil.rfidMode = "tag";
        }
        
        // This must be set before restartService, because the connect it leads to queues init
        // commands through myInstance.
        myInstance = this;
        
        Android.OS.Debug.StartAllocCounting();
        
        lastCheckTime = 0;
        
        string[] endSeparator = { "-n-" };
        
        queueArray = new ArrayList();
        
        int inBytes;
        byte[] data = new byte[2048];
        
        bool firstHeartbeat = true;

        // The first connection takes the restart path. It writes the marker file, waits while the
        // file exists, closes any socket, and schedules the real connect 15 s later.
        restartService();
            
        while (true)
        {
        	
            if (nativeUI) FSUtil.rfidPending = true; 
            try
            {
               // The socket is non-blocking, so Receive throws when no data is waiting. That and
               // any other failure count as zero bytes, and the pass carries on.
               inBytes = mSocketChannel.Receive(data); 
            }	
            catch(Exception) 
            {
            	inBytes = 0; 
            }
            
            hfCount++;
            if (inBytes > 0)
            {
                // Line breaks become the literal "-n-" so that lines can be split on it. Carriage
                // returns and '>' characters are removed.
                String message = Encoding.Default.GetString(data, 0, inBytes);
                data = new byte[2048];
                message = message.Replace("\n", "-n-");
                message = message.Replace("\r", "");
                message = message.Replace(">", "");
               if(!message.Contains("HEARTBEAT") && !message.Contains("HF READ") && !message.Contains("GET BAT")) FSUtil.FSLog("raw message", message);
              
                rawMessageString += message;
                
                // Tells whether the buffer ends exactly on a line break. Buffers shorter than 3
                // characters are compared whole.
                string checkEnd = rawMessageString.Length >= 3 ? rawMessageString.Substring(rawMessageString.Length - 3,3) : rawMessageString;
                
                // Example: the buffer "A-n-B-n-" is staged whole. Simulated reports are appended
                // only in this branch, so they travel with real lines that end cleanly.
                if(checkEnd == "-n-")
                {
                    messageStaged = rawMessageString;
                    rawMessageString = "";
                    foreach(LongReachTag tag in simActiveLongTags)
                    {
                        messageStaged += simMessageLongReachTemplate.Replace("%%", tag.Id);    
                    }
                    if(simShortReachOneShot)
                    {
                        messageStaged += simMessageShortReachTemplate.Replace("%%", currentSimShortReach);
                        simShortReachOneShot = false;
                    }
                }
                else
                {
                    // Example: "A-n-B-n-C" splits into A, B and C. "A-n-B-n-" is staged and "C"
                    // waits in rawMessageString. With no break at all the split has one item, so
                    // nothing is staged and the buffer is kept.
                    messages = rawMessageString.Split(endSeparator, StringSplitOptions.None);
                    messageStaged = "";
                    int i = 0;
                    if(messages.Length > 1)
                    {
                        foreach (String item in messages)
					    {
                            // The last item is the partial tail. Empty items (blank lines) count
                            // toward it too, so it is found by its position.
                            if(++i >= messages.Length)
                            {
                                rawMessageString = item;
                                break;
                            }
                            if(item == "") continue;
                            messageStaged += item;
                            messageStaged += "-n-";
                        }                        
                    }    
                }
                messages = messageStaged.Split(endSeparator, StringSplitOptions.None);
                
                foreach (String message2 in messages)
                {
                    if(message2 == "") continue;
                    if(message2.Contains("TAGTABLE")) FSUtil.FSLog("tagtable", message2);
                     // A line containing METADATA2 ends the sequenced start-up. Commands then flow
                     // freely, the page is told through lowLevelInit(), and in native UI mode the
                     // mux is set and auto reading starts.
                     if (message2.Contains("METADATA2"))
                     {
                        FSUtil.jsCall("lowLevelInit();"); 
                         FSUtil.FSLog("KioskReader", "lowLevelInit complete");
                         sequenceCommands = false;
                         sequencedCommandOutstanding = 0;
                         lowLevelInit = true;
                        if(nativeUI)
                        {
                            sendCommand("SET MUX 13");
                            sendCommand("RFID AUTO");
                            hfmsgcount = 0;
                            MainClass.Instance.RunOnUiThread(() => NativeUI.NativeUIWrapper.changeBackgroundColor(""));    
                        }
                     }
                  
                    // Outside zone management no batch goes to the page, so an ACK releases the
                    // next sequenced command here.
                    if (!FSUtil.zoneManagement && message2.Contains("ACK")) sequencedCommandOutstanding = 0;
                    // Heartbeats feed the 20 s health check. Battery and temperature lines are not
                    // counted as other traffic.
                    if (message2.Contains("HEARTBEAT")) heartbeatCount++;
                    else if (!message2.Contains("GET BAT") && !message2.Contains("TEMP")) nonheart++;
                    // A line may hold several reports, each starting with '['. For each report
                    // that contains '@' and not "baud", the tag id is the text between '@' and the
                    // next comma. Example: "@X,A1,1,96" gives X.
                    string[] temp = message2.Split(new char[] { '[' });
                   
                    foreach (string z in temp)
                    {
                        
                        if (z.Contains("@") && !z.Contains("baud"))
                        {
                            string[] tmp0 = z.Split(new char[] { '@' });
                            string[] tmp1 = tmp0[1].Split(new char[] { ',' });
                            if (tmp0.Length >= 2)
                            {
                                 string tmpTagID = tmp1[0];
                                 string returnData = "tagID;" + tmpTagID;
                                FSUtil.FSLog("found tag", returnData);
                                if (FSUtil.rfidPending)
                                {
                                    bool isHFTag= false;
                                    // HF tags are recognised by ",A1," together with ",255". The
                                    // first one seen while no block job runs is latched in
                                    // lastTag; later ones are ignored until foundTag is cleared.
                                    // The simulated templates never match this.
                                    if (z.Contains(",A1,") && z.Contains(",255")) isHFTag = true;
                                    if (isHFTag)
                                    {
                                        if(!waitingForRW && !foundTag)
                                        {
                                            foundTag = true;
                                            lastTag = tmpTagID; 
                                            FSUtil.FSLog("isHFTag", lastTag);   
                                        }
                                    }
                                    if (nativeUI)
                                    {
                                        // Tag handling touches the UI, so it is posted to the UI
                                        // thread.
                                        MainClass.Instance.RunOnUiThread(() => FSUtil.processNativeUITag(tmpTagID));
                                    }
                                    else if (FSUtil.rfidMode == "tag" && !FSUtil.zoneManagement)
                                    {
                                        // The id is the whole answer, so no block command is
                                        // left waiting on this tag.
                                        foundTag = false;
                                        MainClass.Instance.RunOnUiThread(() => FSUtil.processGetRfid(returnData));
                                    }

                                }
                            }

                        }
                    }
                    // Every staged line, including heartbeats, also goes to the HF block job
                    // logic.
                    processMessageReadOrWrite(message2);
                   // The first line after a connect starts the 20 s health-check window.
                   if (lastCheckTime == 0)
                     {
                        FSUtil.FSLog("first heartbeat", "set lastCheckTime");
                        lastCheckTime = DateTime.Now.Ticks / 10000;
                    }
                    // In zone management, all lines except IO and heartbeat lines are batched for
                    // the page.
                    if (FSUtil.zoneManagement && !message2.Contains("-IO") && !message2.Contains("HEARTBEAT"))
                    {
                        queueStr += message2;
                        queueStr += "-%%-";
                    }
                    
                    
                    
                    if(message2.Contains("RFID TAGTABLE;ACK"))
                    {
                        FSUtil.FSLog("KioskReader", "received tagtable -- request another: " + message2);
                    }
                }

            }

            // The batch is not sent during reconfiguration, and it is lost when queueStr is
            // cleared below. Delivery holds kiosklock, and the text is escaped for a single-quoted
            // JavaScript string.
            if (queueStr != "" && FSUtil.zoneManagement && !FSUtil.reconfigInprogress)
            {
                lock (FSUtil.kiosklock)
                { string jsCall2 = "uhfTagsFoundProcess('";
                    jsCall2 += jsStringEscape(queueStr);
                    jsCall2 += "')";
                    FSUtil.jsCall(jsCall2);
                }

                // In zone management the ACK that releases the next sequenced command is taken
                // from the batch. Outside it, this is done line by line above.
                if (queueStr.Contains("ACK"))
                {
                    sequencedCommandOutstanding = 0;
                    if (sequenceCommands) FSUtil.FSLog("KioskReader", "received ACK while sequenced");
                }
                
               

            }
            queueStr = "";

            counter = 0;
            string nextCommand = "";
            long diffTime = 0;

            // Deferred reconnects wait 15000 ms after restartWaitTime was set.
            long restartWaitThreshhold = 15000; 
            //  if there is a restart pending, check timer then attempt reconnect
            if(restartWaitTime != 0)
            {
                long hbDelay = -1;

                hbDelay = DateTime.Now.Ticks / 10000 - restartWaitTime;

                // Example: scheduled at t=100000 ms, the first pass after t=115000 calls
                // reconnectReader. Because restartWaitTime is set, that call makes a real connect
                // attempt. On failure, restartService schedules another 15 s wait.
                if(hbDelay > restartWaitThreshhold)
                {
                    FSUtil.FSLog("KioskReader", "connecting to reader");
                    bool connectResults = reconnectReader();
                    if(connectResults)
                    {
                        restartWaitTime = 0;
                        FSUtil.FSLog("KioskReader", "reconnection successful");
                    }
                    else
                    {
                        FSUtil.FSLog("KioskReader", "reconnection failed");
                        restartService();
                    }
                }
            }

            // previously sent a command that requested a response - do not alter command
            // queue until we receive others    
            if(sequencedCommandOutstanding != 0)                
                diffTime = DateTime.Now.Ticks / 10000 - sequencedCommandOutstanding;

            // With sequencing off, the whole queue is drained in one pass. With it on, one command
            // is sent and the loop breaks; the next goes once a reply clears
            // sequencedCommandOutstanding or after 3 s.
            if(restartWaitTime == 0)
                while( commands.Count > 0 && (sequencedCommandOutstanding == 0 || (sequenceCommands && diffTime > 3000 )))
                {
                    // A wait of more than 7 s counts as a timeout, and the third in a row requests
                    // a reconnect. A shorter wait, or no outstanding command (diffTime 0), resets
                    // the count.
                    if(diffTime > 7000)
                    {
                        if(++timedOutCommands > 2)
                        {
                            FSUtil.FSLog("KioskReader", "excess command timeouts - requesting reconnect");
                            requestReconnect = true;    
                        }
                    } else timedOutCommands = 0;

                    lock (sendLock)
                    {
                        if (commands.Count > 0)
                        {
                            nextCommand = commands[0];
                            commands.RemoveAt(0);
                        }
                    }

                    if (nextCommand != "")
                    {
                        sendCommand(nextCommand);
                        if(sequenceCommands)
                        {
                            sequencedCommandOutstanding = DateTime.Now.Ticks / 10000;
                            break;
                        }
                    }
                }
            
            // Polls for an HF tag with HF READ while no tag is latched, no block job runs and no
            // poll is outstanding.
            if(!waitingForRW && !foundTag)
             if(FSUtil.rfidPending||nativeUI)
              if(!waitingForRead)
               {
                    waitingForRead = true;
                    sendCommand("HF READ");
                }
            
            // make sure hf isnt stuck
            if(FSUtil.rfidPending)
            {
                // Watchdog: at 250 ms per pass plus receive time, 13 passes without a
                // non-heartbeat line (about 3.25 s or more) drop the job. A pending write reports
                // failure and a pending read reports an empty result.
                hfmsgcount++;
                if(hfmsgcount > 12)
                {
                    FSUtil.FSLog("hfmsgcount", hfmsgcount + " rfidMode: " + FSUtil.rfidMode + " lastTag: " +lastTag);
                    hfmsgcount = 0;
                    waitingForRW = false;
                    waitingForRead = false;
                    foundTag = false;
                    blockIndex = 0;
                    blockStrMulti = "";
                    if(FSUtil.rfidMode == "write")
                    {
                        FSUtil.FSLog("write", "failed timeout");
                        FSUtil.rfidFinished(lastTag, "failure");
                    }
                    else if(FSUtil.rfidMode == "read")
                    {
                        FSUtil.rfidFinished(lastTag, "");
                    }
                        
                }
            }
           
            // Starts the next block command if a tag is latched and nothing is outstanding.
            readOrWriteBlock();

			Thread.Sleep(scanInterval);
			
			// The simulation advances once per pass, after the sleep.
			if(simulationStart)
			{
				stepSimulation();
			}
			
			currentTime = DateTime.Now.Ticks / 10000;
			
			// Every 20 s, outside the start-up sequence, fewer than 2 heartbeats in the window
			// requests a reconnect. With the UHF test on, a window with no other traffic first
			// sends RFID AUTO; a second such window requests a reconnect.
			if(!sequenceCommands)
			if(lastCheckTime != 0 && currentTime - lastCheckTime > 20000)
			{
				lastCheckTime = currentTime;
				if(heartbeatCount < 2)
				{
					FSUtil.FSLog("memCollectTimer", "heartbeat test failed");
					requestReconnect = true;	
				} else {
                    if(uhfTestEnabled && nonheart == 0)
                        {
                            if(!requestedAutoAuto)
                            {
                                FSUtil.FSLog("memCollectTimer", "requesting RFID AUTO due to nonheart test");
                                sendKioskCommand("RFID AUTO");
                                requestedAutoAuto = true;    
                            }
                            else
                            {
                                 FSUtil.FSLog("memCollectTimer", "nonheart test failed");
						        requestReconnect = true;    
                            }
						    
					    }   
                        else
                        {
                            requestedAutoAuto = false;
                        }
				}
				heartbeatCount = 0;
                nonheart = 0;
				// A full forced collection runs once per 20 s window.
				GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
			}
            
			// While the restart marker file exists or reconfiguration is running, a request is not
			// acted on. The flag is cleared below anyway, so the cause must recur on a later pass
			// to trigger a restart.
			if(
			    requestReconnect && 
			    !System.IO.File.Exists(FSUtil.files.DefaultRoot + "restart.rfid") &&
			    !FSUtil.reconfigInprogress
			  )
			{
				restartService();
				requestReconnect = false;
			}
			requestReconnect = false;
				
            counter++;
            
            if(firstHeartbeat)
            {
                firstHeartbeat = false;
            }
        }

    }

    /// <summary>
    /// Appends a random value from [min, max) to the base id as uppercase hex; Random.Next excludes
    /// max. Example: base "AB12" leaves 20 digits, so 255 becomes "AB12", then 18 zeros and "FF". A
    /// value that needs more digits gives an id longer than 24.
    /// </summary>
    public static string nextStepId(string baseId, string min, string max)
    {
        int minInt = Convert.ToInt32((String)simulation[min]);
        int maxInt = Convert.ToInt32((String)simulation[max]);
        int randVal = simRandom.Next(minInt, maxInt);
        int padCount=24 - ((String)simulation[baseId]).Length;
        
        // The random value is printed as uppercase hex, zero-padded so that the base id value and
        // it make 24 characters.
        return (String)simulation[baseId] + randVal.ToString("X" + padCount.ToString());
    }
    
    /// <summary>
    /// Returns an absolute simulation time: the current simulationTime plus a random offset from
    /// [min, max) ms. Example: at 4000 with the range 1000–3000, the result lies in 5000..6999.
    /// Random.Next throws if min exceeds max.
    /// </summary>
    public static int nextStepTime(string min, string max)
    {
        int minInt = Convert.ToInt32((String)simulation[min]);
        int maxInt = Convert.ToInt32((String)simulation[max]);
        int randVal = simRandom.Next(minInt, maxInt);
        
        return randVal + simulationTime;   
    }

	/// <summary>
	/// Called by the run loop while simulationStart is set. It moves simulationTime on from the
	/// wall clock and creates the events whose reports the loop appends to staged batches.
	/// </summary>
	public static void stepSimulation()
	{
		// Initialisation happens on the first step, because startSimulation clears simStartTicks
		// (simulationTime is still 0 just after it). The stop time and first event times are all
		// in ms from simStartTicks.
		if(simStartTicks == 0)
		{
			simRandom = new Random();
            simulationStopTime = Convert.ToInt32((String)simulation["duration"]);                
            nextShortReachTime = nextStepTime("minTimeShortReach", "maxTimeShortReach");
            nextLongReachTime = nextStepTime("minTimeLongReach", "maxTimeLongReach");
            simStartTicks = DateTime.Now.Ticks / 10000;            
        }
        // Elapsed simulation time in ms since initialisation.
        simulationTime = (int)(DateTime.Now.Ticks / 10000 - simStartTicks);
        
        
        if(simulationTime >= simulationStopTime)
        {
            simulationStart  = false;
            // Long-reach tags still active are dropped here, or they would be reported forever.
            simActiveLongTags.Clear();
            FSUtil.FSLog("KioskReader", "simulation finished...");
            return;
        }      

        // At most one short-reach event happens per step, even if several intervals have passed.
        // Its id is reported once, on the next staged batch.
        if(simulationTime >= nextShortReachTime)
        {
            currentSimShortReach = nextStepId("baseShortReach", "minTimeShortReach", "maxTimeShortReach");
            nextShortReachTime = nextStepTime("minTimeShortReach", "maxTimeShortReach");    
            simShortReachOneShot = true;
            FSUtil.FSLog("KioskReader sim at: " + simulationTime, "nextShortReach id: " + currentSimShortReach + " next time: " + nextShortReachTime);
        }     
        
        // Example: at 10000 with a dwell range of 2000–5000, stopTime lies in 12000..14999, and
        // the tag is reported with every staged batch until then.
        if(simulationTime >= nextLongReachTime)
        {
            currentSimLongReach = nextStepId("baseLongReach", "minTimeLongReach", "maxTimeLongReach"); 
            nextLongReachTime = nextStepTime("minTimeLongReach", "maxTimeLongReach");    

            LongReachTag tag1 = new LongReachTag();
            tag1.Id = currentSimLongReach;
            tag1.stopTime = nextStepTime("minDwellLongReach", "maxDwellLongReach");
            int dwell = tag1.stopTime - simulationTime;
            
            simActiveLongTags.Add(tag1);            
            FSUtil.FSLog("KioskReader sim at: " + simulationTime, "nextLongReach id: " + currentSimLongReach + " next time: " + nextLongReachTime + " with dwell: " + dwell);
        }
        
        
        // Walks backwards so that RemoveAt does not shift entries still to be checked.
        for (int i2 = simActiveLongTags.Count - 1; i2 >= 0; i2--)
        {
            if(simulationTime >= simActiveLongTags[i2].stopTime)
            {
                LongReachTag tag = simActiveLongTags[i2];
                FSUtil.FSLog("KioskReader", "removing from sim: " + tag.Id + " at sim time: " + simulationTime);
                simActiveLongTags.RemoveAt(i2);                
            }        
            
            // If stopSimulation ran on another thread during the walk, the remaining tags are
            // removed as well.
            if(!simulationStart)
            {
                for (int i = simActiveLongTags.Count - 1; i >= 0; i--)
                {
                    LongReachTag tag = simActiveLongTags[i];
                    FSUtil.FSLog("KioskReader", "removing from sim because of stop: " + tag.Id + " at sim time: " + simulationTime);
                    simActiveLongTags.RemoveAt(i);
                }                 
            }         
        }
       
	}
	
    public static bool connectReader()
    {
      bool noError = false;
      try
      {
         FSUtil.FSLog("connectReader", "connect started");
         System.Net.IPAddress[] ips = System.Net.Dns.GetHostAddresses(readerIP);               
         mSocketChannel = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
         // Non-blocking Connect returns by throwing "would block". That exception is matched by
         // its text and tolerated, so true here means the connect was started, not that it
         // completed. Any other exception returns false.
         mSocketChannel.Blocking = false;
         mSocketChannel.NoDelay = true;
         mSocketChannel.ReceiveBufferSize = 8 * 1024;
         mSocketChannel.SendBufferSize = 8 * 1024;
         mSocketChannel.Connect(ips[0], readerPort); 
         FSUtil.FSLog("connectReader", "connect finished");
        }
       catch(Exception e) {
                                       
            if(!e.ToString().Contains("Operation on non-blocking socket would block"))
            {
                FSUtil.FSLog("connectReader", "error: " + e.ToString());
                return false;
            }
        }

     
      noError = true;
      if(noError)
      { 
          FSUtil.FSLog("connectReader", "sending init commands");
          // The init commands are sent one at a time, each waiting for a reply or for 3 s, until a
          // METADATA2 line turns sequencing off.
          sequenceCommands = true;
          sequencedCommandOutstanding = 0;
              
          // set initial processing parms
          myInstance.sendKioskCommand("SET HEARTBEATTIMER 1");
          myInstance.sendKioskCommand("SET HEARTBEAT ENABLED");
          myInstance.sendKioskCommand("SET SESSIONVAL 0");
          myInstance.sendKioskCommand("SET MEMBANK USER");
          myInstance.sendKioskCommand("SET ADDR 00");
          myInstance.sendKioskCommand("SET READWORDCOUNT 2");
          myInstance.sendKioskCommand("SET TAGMETADATA2 DATA");
           
      }
      // Resetting these lets the new connection receive RFID AUTO again. SELECTDATALEN 0 is held
      // back until a SET TAGSELECT is sent.
      inRfidAuto = false;
      inSelectedTag = false;
      return noError;
    }

    /// <summary>
    /// Moves the HF block job on from one reader line. Any non-heartbeat line resets the hfmsgcount
    /// watchdog.
    /// </summary>
    public void processMessageReadOrWrite(String message)
    {
        if(message.Contains("HEARTBEAT")) return;
        hfmsgcount = 0;
        
        if(message.Contains("HF READ"))
        {
            waitingForRead = false;
        }
        
        // A "Stop radiating" line after a block command sends HF STOP, counts the error in
        // processRadError, drops the job and reports failure.
        if(message.Contains("Stop radiating") && lastKioskCmd != "")
        {
            FSUtil.FSLog("processMessageReadOrWrite", "resending due to radiating error: " + lastKioskCmd);
            sendCommand("HF STOP");
            processRadError++;
            foundTag = false;
            waitingForRW = false;
            blockIndex = 0;
            blockStrMulti = "";
            FSUtil.rfidFinished(lastTag, "failure");
            
        }
        else
        {
            processRadError = 0;
        
        // NACK lines are skipped as a whole. This matters because every "NACK" also contains
        // "ACK", which the write branch below treats as success.
        if(FSUtil.rfidPending)
            if(!message.Contains("NACK"))
            {    
                // read or write
                if(message.Contains("HF RB") || message.Contains("Failed Block Read"))
                    if(FSUtil.rfidMode == "read" || FSUtil.rfidMode == "write")
                {
                      hfCount = 0;
                      
                      
                    // A failed read reports the block list up to its first '=' followed by '=':
                    // for example "5" gives "5=". A failed write reports failure.
                    if(message.Contains("Failed Block Read") || message.Contains("No Tags")) 
                    {                        
                        string firstBlock = blocks;
                        if(blocks.Contains("=")) firstBlock = blocks.Split('=')[0];
                        // The sequence ends here, so the next one starts at its first block.
                        blockIndex = 0;
                        blockStrMulti = "";
                        
                        if(FSUtil.rfidMode == "read")
                        {
                            foundTag = false;
                            waitingForRW = false;
                            string inDataCombo = firstBlock + "=";
                            FSUtil.rfidFinished(lastTag, inDataCombo);
                        }
                        else if(FSUtil.rfidMode == "write")
                        {
                            foundTag = false;
                            waitingForRW = false;
                            FSUtil.rfidFinished(lastTag, "failure");
                        }   
                    }
                    else {                    
                        FSUtil.FSLog("processMessageReadOrWrite", "message: " + message);
                        lastKioskCmd = "";
                        // The last comma field is the block data. It is byte-swapped by endianAdj
                        // and prefixed with the current block number. Example: for blocks "3,4", a
                        // reply ending ",11223344" adds "3=44332211".
                        string[] dataArr = message.Split(new string[] {","}, 
                                                    StringSplitOptions.None);
                        string tagData = dataArr[dataArr.Length-1];
                        string[] blockarray = blocks.Split(',');
                        
                        string currentBlock = blockarray[blockIndex];
                        if(currentBlock.Contains("=")) currentBlock = currentBlock.Split('=')[0];
                        tagData = currentBlock + "=" + endianAdj(tagData);
                        if(blockStrMulti != "") blockStrMulti += ",";
                        blockStrMulti += tagData;
                        FSUtil.FSLog("blockStrMulti", blockStrMulti);
                        FSUtil.FSLog("", "blockIndex: " + blockIndex + " " + blockarray.Length);
                        if(FSUtil.rfidMode == "read" || message.Contains("HF RB"))
                        {
                           
                            // handle read request multiple blocks seq
                            if(FSUtil.rfidMode == "read")
                            {
                                // Example: with blocks "3,4", the first reply moves to index 1 and
                                // sends HF RB 4 1. The second reply finishes the job with both
                                // results.
                                blockIndex ++;
                                if(blockIndex < blockarray.Length)
                                {
                                    waitingForRW = false;
                                     readOrWriteBlock();
                                   
                                }
                                else
                                {
                                    blockIndex = 0;
                                     foundTag = false;
                                    waitingForRW = false;
                                    
                                    FSUtil.rfidFinished(lastTag, blockStrMulti);
                                    blockStrMulti = "";
                                }
                            }
                            
                            // handle multiple blocks write seq
                            else if(FSUtil.rfidMode == "write")
                            {
                                
                                // last block was what we wanted            
                                bool results = false;                                       
                                // The read-back value has been swapped back by endianAdj, so it
                                // equals the entry that was written. Example: "3=11223344" is
                                // written as HF WB 3 1 44332211, and reading 44332211 back gives
                                // "3=11223344". The first mismatch ends the job.
                                if(tagData == blockarray[blockIndex]) results = true;
                                string rwResult = "success";
                                if(!results) rwResult = "failure";
                                FSUtil.FSLog("write", blockIndex.ToString() + " " + tagData + " " + blockarray[blockIndex] + " " + results);
                                blockIndex ++;
                                if(results && blockIndex < blockarray.Length) 
                                {
                                    waitingForRW = false;
                                    readOrWriteBlock();
                                    
                                }else{
                                    blockIndex = 0;
                                    foundTag = false;
                                    waitingForRW = false;
                                    blockStrMulti = "";
                                    
                                    FSUtil.rfidFinished(lastTag, rwResult);
                                    
                                }
                            }
                        }
                        else if(FSUtil.rfidMode == "write")
                        {
                            bool results = false;
                            if(tagData == blockarray[blockIndex]) results = true;
                            string rwResult = "success";
                            if(!results) rwResult = "failure";
                            blockIndex ++;
                            if(results && blockIndex < blockarray.Length)
                            {
                                readOrWriteBlock();
                            }
                            else
                            {
                                blockIndex = 0;
                                foundTag = false;
                                waitingForRW = false;
                                blockStrMulti = "";
                                FSUtil.rfidFinished(lastTag, rwResult);
                            }
                        }

                    }

                }
                
            // block write
                if(message.Contains("Block Write") || message.Contains("HF WB"))
                    if(FSUtil.rfidMode == "write") 
                {
                      // An acknowledged write is checked by reading the same block back with HF
                      // RB. Any other write reply ends the job with failure.
                      hfCount = 0; 
                      
                    lastKioskCmd = "";
                    if(message.Contains("ACK"))
                    {
                        string[] blockarray = blocks.Split(',');
                        string[] blockarray2 = blockarray[blockIndex].Split('=');
                        
                        string blockIndexStr = blockarray2[0];                        
                        lastKioskCmd = "HF RB " + blockIndexStr + " 1";
                        sendCommand(lastKioskCmd);
                        waitingForRW = true;
                    }
                    else{
                            foundTag = false;
                            waitingForRW = false;
                            blockIndex = 0;
                            blockStrMulti = "";
                            FSUtil.FSLog("write", "failed");
                            FSUtil.rfidFinished(lastTag, "failure");
                        }
                    }
            } // end !nack
            }
    }
    
     /// <summary>
     /// Sends the block command for blockIndex when a tag is latched and nothing is outstanding. It
     /// is called on each loop pass and straight after each finished block.
     /// </summary>
     public void readOrWriteBlock()
     {
        // check gui if writing or reading       
        blocks = blocks.Replace("\"", "");
        if( FSUtil.rfidPending &&
            foundTag && 
            !waitingForRW && 
            !waitingForRead && hfMode)
            {
            
            // handle multiple blocks seq
            string []blockarray = blocks.Split(',');
                       
            string currentBatchBlock = blocks;
            // Without a comma the whole list is one block, and blockIndex is not used.
            if(blocks.Contains(","))
            {
                currentBatchBlock = blockarray[blockIndex];
            
            } 
            
            currentBatchBlock = currentBatchBlock.Replace("\"", "");
            
            string hfCommand = "";
            if(FSUtil.rfidMode == "read")
                hfCommand = "HF RB " + currentBatchBlock + " 1";
            else if(FSUtil.rfidMode == "write")
            {
                // Write entries are "block=value", and the value is byte-swapped before sending.
                // Example: "3=11223344" becomes HF WB 3 1 44332211.
                string []blockarray2 = currentBatchBlock.Split('=');
                string blockIndexStr = blockarray2[0];
                string writeBlock = blockarray2[1];
                writeBlock = endianAdj(writeBlock);
                hfCommand = "HF WB " + blockIndexStr + " 1 " + writeBlock;
                lastKioskCmd = hfCommand;
            }
            
            // Recorded for both modes, so that a "Stop radiating" reply is recognised.
            lastKioskCmd = hfCommand;
            FSUtil.FSLog("startRfid kioskCmd", hfCommand);
            // Blocks further block commands until processMessageReadOrWrite handles the reply.
            waitingForRW = true;
            hfCount = 0;
            sendCommand(hfCommand);    
        }
     }

    /// <summary>
    /// Escapes text for a single-quoted JavaScript string in the uhfTagsFoundProcess call.
    /// Backslash and both quote kinds are escaped, and angle brackets become hex escapes so no
    /// literal tag markup reaches the script. U+2028 and U+2029 are escaped because JavaScript can
    /// treat them as line terminators.
    /// </summary>
    private static string jsStringEscape(string s)
    {
        StringBuilder sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case '\'': sb.Append("\\'"); break;
                case '"': sb.Append("\\\""); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '<': sb.Append("\\x3C"); break;
                case '>': sb.Append("\\x3E"); break;
                case '\u2028': sb.Append("\\u2028"); break;
                case '\u2029': sb.Append("\\u2029"); break;
                default:
                    if (c < 0x20) sb.Append("\\u" + ((int)c).ToString("X4"));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reverses the order of the four character pairs in the first 8 characters: "11223344" becomes
    /// "44332211". Applying it twice restores the input. Characters after the eighth are dropped,
    /// and fewer than 8 throws IndexOutOfRangeException.
    /// </summary>
    public static string endianAdj(string val)
    {
        char[] valCharArr = val.ToCharArray();
        char[] valCharArr2 = "00000000".ToCharArray();
        valCharArr2[0] = valCharArr[6];
        valCharArr2[1] = valCharArr[7];
        valCharArr2[2] = valCharArr[4];
        valCharArr2[3] = valCharArr[5];
        valCharArr2[4] = valCharArr[2];
        valCharArr2[5] = valCharArr[3];
        valCharArr2[6] = valCharArr[0];
        valCharArr2[7] = valCharArr[1];
        
        val = new String(valCharArr2);
        return val;
    }
    
    /// <summary>
    /// Drops queued commands, tells the page through lowLevelFail(), then loops once a second. With
    /// no reconnect scheduled, it closes the socket, records the time and returns true without
    /// connecting. The run loop calls it again 15 s later, and it then calls connectReader.
    /// </summary>
    public static bool reconnectReader()
    {
        int failCounter = 0;
        
        bool results = false;
        lastCheckTime = 0;
        commands = new StringCollection();
        lock (FSUtil.kiosklock)
        {
            FSUtil.jsCall("lowLevelFail();");
            lowLevelInit = false;
        }
        while (true)
        {
            // Waiting on the marker file counts as a failed pass, so a marker that stays makes
            // this return false after 101 passes, about 100 s.
            if(System.IO.File.Exists(FSUtil.files.DefaultRoot + "restart.rfid"))
            {
                FSUtil.FSLog("reconnectReader", "waiting on reader restart");
            }
            else
            {
                try
                {
                    FSUtil.FSLog("reconnectReader", "");                   
                    
                    if(mSocketChannel != null)
                    {
                        mSocketChannel.Close();
                    }
                    
				    // let external timer handle this sucker
					if(restartWaitTime == 0)
					{
						restartWaitTime = DateTime.Now.Ticks / 10000;
						results = true;
						break;
					}
				    results = connectReader();
                }

                catch(Exception e)
                {
                        FSUtil.FSLog("disconnectReader error", e.ToString());
                        return false;
                }
            }

            // try failure limit
            if(!results && ++failCounter > 100)
            {
                FSUtil.FSLog("reconnectReader", "restart failed........");
				heartbeatCount = 0;
                return false;
			}
            
            // A real connect also sets restartWaitTime, and the run loop then resets it to 0.
            if(results)
            {
                restartWaitTime = DateTime.Now.Ticks / 10000;                    
                break;
            
            }
            Thread.Sleep(1000);
        }
        return results;
    }

    /// <summary>
    /// Writes straight to the socket on the calling thread, bypassing the queue. "%%" separates
    /// several commands, and each is sent as its own line.
    /// </summary>
    public void sendCommand(string command)
    {
        if(mSocketChannel == null)
        {
            FSUtil.FSLog("sendCommand", "discarding due to closed channel: " + command);    
            return;
        }

        string[] commandSplit = command.Split(new string[] {"%%"}, 
                                                StringSplitOptions.None);

        foreach(String command2 in commandSplit)
        {
           
        // SELECTDATALEN 0 is sent only once after each SET TAGSELECT. RFID AUTO is dropped while
        // already in auto mode, until RFID STOP is sent. Example: "RFID AUTO%%RFID AUTO" sends one
        // line.
        if(command2.Contains("SELECTDATALEN 0")) 
        {
            if(!inSelectedTag) continue;
            inSelectedTag = false;
        } 
        if(command2.Contains("SET TAGSELECT")) inSelectedTag = true;

        if(command2.Contains("RFID AUTO"))
        {
            if(inRfidAuto)
            {
                continue;
            }
            inRfidAuto = true;
        }
        if(command2.Contains("RFID STOP")) inRfidAuto = false;

            try
            {
                byte[] writeData;
                string writeLine = command2;
                writeLine += '\n'; //add end line character to the string for the write it's important to know where the end of the line is
                writeData = System.Text.Encoding.UTF8.GetBytes(writeLine);
                int sent = mSocketChannel.Send(writeData);
               // The quiet-command check looks at the whole combined command. If any part is one
               // of these, logging and reconnect requests are suppressed for every part.
               if(!command.Contains("RFID TEMP") && !command.Contains("GET BAT") && !command.Contains("Ping") && !command.Contains("HF READ")) FSUtil.FSLog("sendCommand", "sent: "+command2);
            }
            catch(Exception e)
            {
                FSUtil.FSLog("sendCommand", "error: " + e.ToString());            
                FSUtil.FSLog("sendCommand", "discarding: " + command2);
                if(!command.Contains("RFID TEMP") && !command.Contains("GET BAT") && !command.Contains("Ping") && !command.Contains("HF READ")) requestReconnect = true;
            }
        }
    }

    /// <summary>
    /// Deletes restarted.rfid, writes the restart marker, and clears restartWaitTime so that
    /// reconnectReader takes the scheduling path. reconnectReader first waits for the marker to
    /// disappear. Returns false on any exception.
    /// </summary>
    public Boolean restartService()
    {
        try
        {
            FSUtil.FSLog("restartService", "restarting...........");
            System.IO.File.Delete(FSUtil.files.DefaultRoot + "restarted.rfid");
		    System.IO.File.WriteAllText(FSUtil.files.DefaultRoot + "restart.rfid", "valid");		
		    FSUtil.FSLog("restartService", "reconnecting");
		    restartWaitTime = 0;
		    bool results = reconnectReader();
		    heartbeatCount = 0;
            FSUtil.FSLog("restartService", "result: " + results);
            return results;
        }
        catch(Exception e)
        {
            FSUtil.FSLog("restartService error", e.ToString());
            return false;
        }
    }
    
    
}
}

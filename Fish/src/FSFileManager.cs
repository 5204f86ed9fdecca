using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Android.Util;
using System.Text;
using Android.Media;
using Android.Net;

namespace Fish
{
    /// <summary>
    /// This class stores and presents API calls to the C# portion of the system.
    /// </summary>
    public class FSFileManager
    {
		
		// Transactions in the system
        protected string[] _transactions;
		protected int _transIndex = 0;
		protected int _transIndexInsert = 0;
		
		// Integration Transactions in the system
        protected string[] _integrationTransactions;
		protected int _intTransIndex = 0;
		protected int _intTransIndexInsert = 0;
		protected int _transMax = 0;
		private bool stopInsertion = false;
		private bool stopIntegrationInsertion = false;
		
		protected string _deviceRoot;
		protected string _defaultRoot;
		
		
		protected string _deviceCfg;
		protected string _deviceCfgNew;
		protected string _serverCfgNew;
		protected string _cfgFile;
		protected string _serverConfigFile;
		protected string _statsFile;
		protected string _transDir;
		protected string _logFile;
		
		protected bool _callout = false;
		
		// device config file download paths
        protected string _assetDeviceCfg;
        protected string _cfgFilename;
		protected string _statsFilename;
		protected string _configFilename;
		
		protected string _photoMirrorDirectory;
		
        public static object logLock = new object();
        public static object transLock = new object();
        public static FSFileManager instance = null;
		
		public string EventJSON{get;set;}
		
		public string[] filters = new string[] { "zoneTagUpdate" };
		public bool enableFilter = false;
		
		public FSFileManager()
		{
			
		}
		
        /// <summary>
        /// Get the singleton instance from the FSFileManager 
        /// </summary>
        /// <returns></returns>
        public static FSFileManager GetInstance()
        {
            // The instance is created and initialised on first use; later calls return the same
            // instance.
            if (instance == null)
            {
                instance = new FSFileManager();
                instance.init();
            }
            return instance;
        }
		
        /// <summary>
        /// Initialize function used to set major root variables
        /// </summary>
        public void init()
		{
			// This is set first because initTransactions sizes both queues from it.
			TransMax = 10000;
			
			DeviceRoot = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments) + "/";//Fish Root Path
			
			//if device root is in a sandbox, put it on the sdcard - upgrade build
			if (DeviceRoot.Contains("/data/data/"))
			{
				// An app-private Documents folder under /data/data/ is replaced by the shared
				// storage root, so Fish/ lands on the SD card.
				DeviceRoot = "/mnt/sdcard/";
			}
			
			FSUtil.FSLog("deviceroot",DeviceRoot);
			
			DefaultRoot = DeviceRoot + "Fish/";
			
			FishRoot = DeviceRoot + "Fish/";
			CustomerRoot = FishRoot;
			
			//Config files used by Fish located here
			CfgFile = DefaultRoot + "Event.cfg";
			
			// DefaultRoot must be set before reinit, which builds every file path from it.
			reinit();
			
			PhotoMirrorDirectory = "/mnt/sdcard/";
			
			Callout = false;
		}
		
        /// <summary>
        /// Used to reinitialize some of the variable paths
        /// </summary>
        public void reinit()
		{
			DeviceCfg = DefaultRoot + "Device.cfg";
			DeviceCfgNew = DefaultRoot + "DeviceNew.cfg";
			EventJSON = DefaultRoot + "configuration/configuration.json";
			ServerCfgNew = DefaultRoot + "ServerNew.cfg";
			CfgFile = DefaultRoot + "Event.cfg";
			ServerConfigFile = DefaultRoot + "ServerConfig.cfg";
			StatsFile = DefaultRoot + "Event.sts";
			TransDir = DefaultRoot + "transactions/";
			
			LogFile = DefaultRoot + "hlog.txt";
		}
		
        /// <summary>
        /// Here we load all of the transactions under the app root
        /// and process them on this device.
        /// </summary>
        public void initTransactions()
		{
			// initTransactions must run before any other queue method, since they all index these
			// arrays.
			lock (transLock)
			{
				stopInsertion = false;
				stopIntegrationInsertion = false;
				
				_integrationTransactions = new string[TransMax];
				
				TransIndex = 0;
			
				TransIndexInsert = 0;
				
				_transactions = new string[TransMax];
				
				IntTransIndex = 0;
			
				IntTransIndexInsert = 0;
				int index = 0;
				
				// TransDir must exist, or GetFiles throws.
				string[] formFiles = Directory.GetFiles(TransDir, "*.col");
				
				if (formFiles.Length > 0)
				{
					string[] sortfilenames = new string[formFiles.Length];
					for (int i = 0; i < formFiles.Length; ++i)
					{
						// The sort key is the second underscore-separated piece of the full path,
						// so a file name needs an underscore and the folders in TransDir none. For
						// ".../T_0005_a.col" the key is "0005".
						string[] sfn = formFiles[i].Split('_');
						sortfilenames[i] = sfn[1];
					}
					// Keys sort as text, so "10" comes before "9"; fixed-width numbers keep files
					// in order. formFiles is reordered to follow the keys.
					Array.Sort(sortfilenames, formFiles);

					for (int i = 0; i < formFiles.Length; ++i)
					{
						string file = formFiles[i];
						
						_transactions[index] = file;
						index++;
						// Loading stops at TransMax - 1 entries (9999 for 10000), so at least one
						// slot stays null and marks the end of the ring. Setting stopInsertion
						// makes AddTransaction ignore new files until the queue drains and the
						// folder is scanned again.
						if (index > TransMax - 2)
						{
							stopInsertion = true;
							break;
						}
					}
				}
				
				// New files are appended right after the loaded ones.
				TransIndexInsert = index;
				index = 0;
				
				formFiles = Directory.GetFiles(TransDir, "*.int");
				
				if (formFiles.Length > 0)
				{
					string[] sortfilenames = new string[formFiles.Length];
					for (int i = 0; i < formFiles.Length; ++i)
					{
						string[] sfn = formFiles[i].Split('_');
						sortfilenames[i] = sfn[1];
					}
					Array.Sort(sortfilenames, formFiles);

					for (int i = 0; i < formFiles.Length; ++i)
					{
						_integrationTransactions[index] = formFiles[i];
						index++;
						// As above, one slot stays null to mark the end of the ring.
						if (index > TransMax - 2)
						{
							stopIntegrationInsertion = true;
							break;
						}
					}
				}
				IntTransIndexInsert = index;
			}
		}
		
        /// <summary>
        /// Returns transactions to C++
        /// </summary>
        /// <returns></returns>
        public string[] getTransactions()
		{
			// This is the live ring, not a copy; null slots are free.
			return _transactions;
		}
		
        /// <summary>
        /// Returns a count of the transactions
        /// </summary>
        /// <returns></returns>
        public int getTransactionCount()
		{
			lock (transLock)
			{
				// A null slot at the read index means the queue is empty.
				if (_transactions[TransIndex] == null)
					return 0;
				
				// Otherwise the count is the gap between the read and insert indices, going round
				// the end of the ring when the insert index has wrapped.
				if (TransIndex < TransIndexInsert)
				{
					return TransIndexInsert - TransIndex;
				}
				return (TransMax - TransIndex + TransIndexInsert);
			}
		}
		
        /// <summary>
        /// Returns a count of the number of integraton transactions left to process
        /// </summary>
        /// <returns></returns>
        public int getIntegrationTransactionCount()
		{
			lock (transLock)
			{
				if (_integrationTransactions[IntTransIndex] == null)
					return 0;
				
				if (IntTransIndex < IntTransIndexInsert)
				{
					return IntTransIndexInsert - IntTransIndex;
				}
				return (TransMax - IntTransIndex + IntTransIndexInsert);
			}
		}

        /// <summary>
        /// Get the next available transaction
        /// </summary>
        /// <returns></returns>
        public string getNextTransaction()
		{
			lock (transLock)
			{
				// The read index only moves in deleteTransaction, so repeated calls return the
				// same file until it is deleted.
				string next = _transactions[TransIndex];
				
				// A null slot while insertion is stopped means files may have arrived while the
				// ring was full. Rescanning queues them for the next call, and this call still
				// returns null.
				if (next == null && stopInsertion )
					initTransactions();
				
				if (next != null)
					FSUtil.FSLog("getNextTransaction",next);
				
				return next;
			}
		}
		
        /// <summary>
        /// Delete the current transaction
        /// </summary>
        public void deleteTransaction()
        {
            lock (transLock)
            {
				try
				{
					FSUtil.FSLog("deleteTransaction",_transactions[TransIndex]);
					File.Delete(_transactions[TransIndex]);
				}
				catch
				{
				}
				// The slot is cleared and the index advanced even if the delete failed, so one bad
				// file cannot stall the queue.
				_transactions[TransIndex] = null;
				TransIndex++;
				// Wrapping keeps the index within the ring.
				if (TransIndex == TransMax)
					TransIndex = 0;
            }
        }
		
        /// <summary>
        /// Delete current integration transaction
        /// </summary>
        public void deleteIntegrationTransaction()
        {
            lock (transLock)
            {
				
				try
				{
					File.Delete(_integrationTransactions[IntTransIndex]);
				}
				catch
				{
				}
				_integrationTransactions[IntTransIndex] = null;
				IntTransIndex++;
				if (IntTransIndex == TransMax)
					IntTransIndex = 0;
            }
        }
		
        /// <summary>
        /// Get the next integration transaction
        /// </summary>
        /// <returns></returns>
        public string getNextIntegrationTransaction()
		{
			lock (transLock)
			{
				string next = _integrationTransactions[IntTransIndex];
				
				// Rescanning rebuilds both queues and resets both read indices from the files
				// still on disk.
				if (next == null && stopIntegrationInsertion )
					initTransactions();
				
				return next;
			}
        }
		
        /// <summary>
        /// Return integration transactions to C++
        /// </summary>
        /// <returns></returns>
        public string[] getIntegrationTransactions()
		{
			return _integrationTransactions;
		}
		
		// Application root folder
		public string FishRoot {get;set;}
		
		// Folder that holds the downloaded customers application
		public string CustomerRoot {get;set;}

		// Device root folder
		public string DeviceRoot{get;set;}
		
		// Application root folder
		public string DefaultRoot {get;set;}
		
		// device.cfg file
		public string DeviceCfg{get;set;}
		
		// New version of device.cfg file
		public string DeviceCfgNew{get;set;}
		
		// New version of server.cfg file
		public string ServerCfgNew{get;set;}
		
		// Event.cfg file path
		public string CfgFile {get;set;}
		
		// Server.cfg file path
		public string ServerConfigFile{get;set;}
		
		// Event.sts file path
		public string StatsFile{get;set;}
		
		// Folder that stores events not yet processed
		public string TransDir{get;set;}
		
		// Log file path
		public string LogFile{get;set;}
		
		// device config file download path
        public string AssetDeviceCfg{get;set;}
		
		// Path to event.cfg file on server
        public string CfgFilename{get;set;}

		// Path to event.sts file on server
		public string StatsFilename{get;set;}
		
		// Path to configuration.json file on server
		public string ConfigFilename{get;set;}
		
		// Path to photo mirror directory
		public string PhotoMirrorDirectory{get;set;}
		
		// Current index into the transaction table
		public int TransIndex {get;set;}
		
		// Current index into the integration transaction table
		public int IntTransIndex {get;set;}
		
		// Holds the point in the transaction table to insert new transactions
		public int TransIndexInsert {get;set;}
		
		// Holds the current index incoming integration transactions should be inserted into
		public int IntTransIndexInsert {get;set;}
		
		// Holds the maximum transactions stored from C++
		public int TransMax {get;set;}
		
		// Used when the system is attempting to call out
		public bool Callout {get;set;}

        /// <summary>
        /// Called to insert a transaction into the system
        /// </summary>
        /// <param name="filename"></param>
        public void AddTransaction(string filename)
		{
			lock (transLock)
			{
				// This is logged before the full check, so dropped files still appear in the log.
				FSUtil.FSLog("addTransaction",filename);
				if (stopInsertion)
					return;
				
				// A filled slot at the insert position means the ring has caught up with the
				// reader. The file is dropped, and later adds are ignored until initTransactions
				// runs again.
				if (_transactions[TransIndexInsert] == null)
                {
                    _transactions[TransIndexInsert++] = filename;
                    if (TransIndexInsert == TransMax)
                        TransIndexInsert = 0;
                }
                else
                    stopInsertion = true;
			}
		}
        /// <summary>
        /// Called to insert an integration transaction into the system
        /// </summary>
        /// <param name="filename"></param>
		public void AddIntegrationTransaction(string filename)
		{
			lock (transLock)
			{
				if (stopIntegrationInsertion)
					return;
				
				if (_integrationTransactions[IntTransIndexInsert] == null)
				{
				 _integrationTransactions[IntTransIndexInsert++] = filename;
				 if (IntTransIndexInsert == TransMax)
				 	IntTransIndexInsert = 0;
				}
				else
					stopIntegrationInsertion = true;
			}
		}
		
        /// <summary>
        /// Called to write a message to the log file 
        /// </summary>
        /// <param name="field"></param>
        /// <param name="text"></param>
        public void FSLog(string field, string text)
		{
			// Any failure while logging is swallowed, so callers never get an exception from it.
			try
			{
				lock (logLock)
				{
					//if our field has delete log, we can simply delte the log of all messages from the system
					if (field == "log" && text == "delete log")
					{
						// Deleting does not stop this message from being written, so the new log
						// starts with it, filter permitting.
						File.Delete(LogFile);
					}
					
					if(enableFilter)
					{
						bool logthis = false;
						
						foreach(string filter in filters)
						{
							// With the filter on, only fields containing one of the filters as a
							// substring are logged. Any other field returns without writing.
							if(field.Contains(filter))
								logthis = true;
						}
						if(!logthis)
							return;
					}
					
					DateTime time = DateTime.Now;
					// The timestamp is month/day/year with a 12-hour clock and AM/PM.
					string format = time.ToString("M/d/yyyy hh:mm:ss tt ");
					string temp = "";
					
					if(text != null)
						temp = left(ref text,2500);
					
					format = format + ": " + field + " = " + temp;
					
					Console.WriteLine(format);
					
					// Without a LogFile the entry only goes to the console.
					if (LogFile != null)
						File.AppendAllText(LogFile, format + "\n");
				}
			}
			catch
			{
			}
		}
		
		private string left(ref string inString, int inInt)
        {
            // Clamping keeps Substring from throwing on strings shorter than the limit.
            if (inInt > inString.Length)
                inInt = inString.Length;

            return inString.Substring(0, inInt);
        }
		
        /// <summary>
        /// Called to delete the log file for the system
        /// </summary>
        public void deleteLog()
		{
			File.Delete(LogFile);//Delete the previous log file
		}
		
        /// <summary>
        /// Encode a string in base 64
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private string Encode(string str)
        {
            byte[] encbuff = System.Text.Encoding.UTF8.GetBytes(str);
            return Convert.ToBase64String(encbuff);
        }
		
        /// <summary>
        /// Decode a string that was stored in Base64
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private string Decode(string str)
        {
            // This throws FormatException when the input is not valid Base64.
            byte[] decbuff = Convert.FromBase64String(str);
            return System.Text.Encoding.UTF8.GetString(decbuff);
        }

        /// <summary>
        /// Returns true if a zip entry name refers to a parent folder
        /// </summary>
        /// <param name="entryName"></param>
        /// <returns></returns>
        private static bool HasParentSegment(string entryName)
        {
            // Both separators are split, so "a/../b" and "a\..\b" are caught. Names such as "a..b"
            // are not parent segments and pass.
            foreach (string part in entryName.Split('/', '\\'))
            {
                if (part == "..")
                    return true;
            }
            return false;
        }
		
        /// <summary>
        /// Unzip a zip file and place it in an output directory
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="outputDir"></param>
        public void unzipFile(string filePath, string outputDir)
        {
           // 'using' statements guarantee the stream is closed properly which is a big source
            // of problems otherwise.  Its exception safe as well which is great.
            if (!File.Exists(filePath))
            {
                FSLog("Cannot find file '{0}'", filePath);
                return;
            }

            FSLog("unzipFile","unzipping: " + DefaultRoot + filePath);
			
            using (ZipInputStream s = new ZipInputStream(File.OpenRead(filePath)))
            {
                ZipEntry theEntry;
				
				//For each zip file this should denote the folder name
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    FSLog("unzipFile","entry: " + theEntry.Name);

                    if (HasParentSegment(theEntry.Name))
                    {
                        FSLog("unzip", "skipping: " + theEntry.Name);
                        continue;
                    }

                    // outputDir is joined without a separator, so it must end with '/'. For
                    // example, "/mnt/sdcard/Fish/" plus "www/js" gives "/mnt/sdcard/Fish/www/js".
                    string directoryName = outputDir + Path.GetDirectoryName(theEntry.Name);
                    string fileName = Path.GetFileName(theEntry.Name);
					
                    // create directory
                    if (directoryName.Length > 0)
                    {
                        if (!Directory.Exists(directoryName))
                        {
                            Directory.CreateDirectory(directoryName);
                        }
                    }

                    // Directory entries have an empty file name and only create their folder.
                    if (fileName != String.Empty)
						if (!(FSUtil.underTest && (fileName.Contains("FScommon.js") || fileName.Contains("FSRfidSupport"))))
						{
	                        fileName = directoryName + '/' + fileName;
							// File.Delete does nothing when the file is absent, so new and
							// existing files are handled alike.
							File.Delete(fileName);
	                        using (FileStream streamWriter = File.Create(fileName))
	                        {
	                            int size = 2048;
	                            byte[] data = new byte[2048];
	                            while (true)
	                            {
	                                // Read returns 0 at the end of the current entry, not the end
	                                // of the archive; GetNextEntry then moves on to the next
	                                // entry.
	                                size = s.Read(data, 0, data.Length);
	                                if (size > 0)
	                                {
	                                    streamWriter.Write(data, 0, size);
	                                }
	                                else
	                                {
	                                    break;
	                                }
	                            }
	                        }
						}
                        else FSLog("unzip", "skipping: " + fileName);
                }
            }
        }

        /// <summary>
        /// Unzip a zip file and place it in an output directory
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="outputDir"></param>
        public void unzipAssetsFile(string filePath, string outputDir)
        {
            FSLog("unzipFile","unzipping: " + filePath);
            FSLog("unzipFile","extracting to: " + outputDir);
            // The archive is read from the app's bundled assets, not from the file system.
            using (ZipInputStream s = new ZipInputStream(MainClass.Instance.Assets.Open(filePath)))
            {
                
                ZipEntry theEntry;
				
				//For each zip file this should denote the folder name
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    if (HasParentSegment(theEntry.Name))
                    {
                        FSLog("unzipAssetsFile", "skipping: " + theEntry.Name);
                        continue;
                    }

                    string directoryName = Path.GetDirectoryName(theEntry.Name);
                    string fileName = Path.GetFileName(theEntry.Name);
 
                    // create directory
                    if (directoryName.Length > 0)
                    {
                        directoryName = outputDir + '/' + Path.GetDirectoryName(theEntry.Name);
                        if (!Directory.Exists(directoryName))
                        {
                            Directory.CreateDirectory(directoryName);
                        }
                    }
                    else
                        directoryName = outputDir;

                    if (fileName != String.Empty)
                    {
						fileName = directoryName + "/" + Path.GetFileName(theEntry.Name);
						// This collapses the double slash when outputDir already ends with '/'.
						// For example, "/mnt/sdcard/Fish/" + "/" + "a.js" becomes
						// "/mnt/sdcard/Fish/a.js".
						fileName = fileName.Replace("//","/");
						
                        FSLog("unzipAssetsFile","copying: " + fileName);
                        File.Delete(fileName);
                        using (FileStream streamWriter = File.Create(fileName))
                        {
                            int size = 2048;
                            byte[] data = new byte[2048];
                            while (true)
                            {
                                size = s.Read(data, 0, data.Length);
                                if (size > 0)
                                {
                                    streamWriter.Write(data, 0, size);
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}

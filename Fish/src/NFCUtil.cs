/*
 * Handles NFC tag taps in an activity and keeps what it learns in static fields, so later calls
 * work on the same tag. On resume, a tech, NDEF or tag discovered intent first runs createTag,
 * which stores the tag, its id as uppercase hex, a type guess and an NfcV handle. It then runs
 * getID, which stores the tag's NDEF text in MainClass.rfidLastNdefRead and passes a non-empty id
 * to MainClass.rfidRead. The block methods send raw commands through the stored NfcV handle, so
 * they need createTag to have run for an NfcV tag first. readBlocks and writeBlocks work on
 * "position=hex" strings, while writeTag and createRecord handle NDEF text records.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Nfc;
using Android.Nfc.Tech;

namespace Fish
{
	[Activity(Label = "FragmentActivity")]
	public class NFCUtil : Activity
	{
        public static string tagContent="";

        public static string writeTagError = "";
        public static string readTagError = "";
        public static string authError = "";
		public static Tag tag;
        /// <summary>
        /// Set only when the id is 16 hex characters long, and never cleared, so a tap with another
        /// id length keeps the previous tag's type. writeBlock treats null or unknown values as
        /// tagit.
        /// </summary>
        public static string tagType;

        public static bool useB = true;

        /// <summary>
        /// NfcV.Get gives null for a tag without NfcV support. The block methods then throw inside
        /// their try blocks and return an empty or failed result.
        /// </summary>
        public static NfcV mNfcV;

        public static string tagId;
        public static int numBlocks;
        public static int numSectors;
        
        const int MESSAGE_SENT = 1;

		public NFCUtil()
		{

		}
		


		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

		/// <summary>
		/// createTag must run before getID, because getID only forwards tagId when createTag has
		/// set it.
		/// </summary>
		protected override void OnResume()
		{
			if (NfcAdapter.ActionTechDiscovered == Intent.Action || NfcAdapter.ActionNdefDiscovered == Intent.Action ||
				NfcAdapter.ActionTagDiscovered == Intent.Action) {
                createTag(Intent);
                getID(Intent);
            }

            base.OnResume();
		}

		void createTag(Android.Content.Intent intent )
		{
			// A tap whose tag or id cannot be read leaves no id, not the last tag's.
			tagId = "";
			try {
				// A missing tag leaves tagId empty and keeps the previous mNfcV.
				tag = (Tag)intent.GetParcelableExtra(NfcAdapter.ExtraTag);
				if (tag != null)
				{
                    useB = true;
                    byte[] idBytes = intent.GetByteArrayExtra(
     NfcAdapter.ExtraId);
                    // A missing id extra makes toHexString throw before the assignment, so the
                    // catch leaves tagId as "" and mNfcV unchanged. An 8-byte id gives 16
                    // characters.
                    tagId = toHexString(idBytes);
                    if (tagId.Length == 16) {
                        // Characters 12–13 hold the seventh id byte. For the id 1122334455660477
                        // they are "04", which gives icode; any other value gives tagit.
                        string typeInd = tagId.Substring(12, 2);
                        if (typeInd == "04")
                            tagType = "icode";
                        else tagType = "tagit";
                        FSUtil.FSLog("tag", tagType);
                    }
                
                    mNfcV = NfcV.Get(tag);
				}
			} catch (System.Exception e) {
				FSUtil.FSLog("tag", "createTag error: " + e.ToString());
			}
		}

		

		//----------------------------------------------------------------
		//	
		//
		//	onNewIntent
		//
		//----------------------------------------------------------------
		
		
		protected override void OnNewIntent(Android.Content.Intent intent) {
			// An intent that arrives while the activity is running finishes it without being read.
			Finish ();
		}
		
		
		private void ProcessIntent(Android.Content.Intent intent) {
			Finish ();
		}

		void getID(Intent intent) {
			FSUtil.FSLog("tag", "getID");
			// The NDEF text the tap carries, for rfidRead to hand on when rfidUseNdef is on.
			MainClass.rfidLastNdefRead = readTag();

			if (tagId != "")
				MainClass.rfidRead(this, tagId, intent);
		}
		
		
		//----------------------------------------------------------------
		//	
		//
		//	ReadTag
		//
		//----------------------------------------------------------------
		public string readTag() {
			// With no NDEF messages the extra is null, so indexing it throws. The catch stores
			// readTagError and returns "", and tagContent keeps its earlier value.
			string retval = "";
			try {
                FSUtil.FSLog("tag", "ReadTag");
			IParcelable[] rawMsgs = Intent.GetParcelableArrayExtra(
				NfcAdapter.ExtraNdefMessages);
                FSUtil.FSLog("tag", "after GetParcelable");
			// only one message sent during the beam
			NdefMessage msg = (NdefMessage)rawMsgs[0];
                FSUtil.FSLog("tag", "after GetParcelable2");
			// record 0 contains the MIME type, record 1 is the AAR, if present

                NdefRecord fullRecord = msg.GetRecords()[0];
                FSUtil.FSLog("tag", "after GetRecprds");
                byte[] payload = fullRecord.GetPayload();
                FSUtil.FSLog("tag", "after iso");
                // createRecord writes the text as UTF-8, so the payload is read as it is.
                char[] str = System.Text.Encoding.UTF8.GetChars(payload, 0, payload.Length);
                // Skips three characters, the status byte plus the two-letter language that
                // createRecord writes. For "hi" the payload [2,'e','n','h','i'] decodes to 5 chars
                // and leaves "hi". A payload shorter than 3 makes the size negative, so the read
                // fails with "".
                char[] str2 = new char[str.Length - 3];
                System.Array.Copy(str, 3, str2, 0, str.Length - 3);
                retval = new string (str2);
                tagContent =retval ;
                
			FSUtil.FSLog("tag", "afterTagContent: " + tagContent);
			} catch (System.Exception e) {
                readTagError = e.ToString();
                FSUtil.FSLog("tag", "read error: " + readTagError);
                return "";
            }
			return retval;
		}

        //----------------------------------------------------------------
        //	
        //
        //	WriteTag
        //
        //----------------------------------------------------------------
        public bool writeTag(string data, Intent _intent)
        {
			FSUtil.FSLog("tag", "writing");
			bool bRetVal = false;
			NdefRecord[] records = { createRecord(data) };
			NdefMessage message = new NdefMessage(records);
			Ndef ndef = null;
			try
			{
				Tag _tag = (Tag)_intent.GetParcelableExtra(NfcAdapter.ExtraTag);
				// Ndef.Get gives null for a tag without NDEF support. Connect then throws, and the
				// catch returns false.
				ndef = Ndef.Get(_tag);
				ndef.Connect();
                FSUtil.FSLog("tag", "writing isWritable: " + ndef.IsWritable.ToString ());
				ndef.WriteNdefMessage(message);
				bRetVal = true;
			} catch (System.Exception e)
			{
                FSUtil.FSLog("error",e.ToString ());
				bRetVal = false;
				writeTagError = e.ToString();
			}
			// Close sits in its own try, so a failure while closing cannot change a result that
			// was already decided.
			try
			{
				if (ndef != null)
					ndef.Close();
			}
			catch { }
			return bRetVal;
        }

        public bool tryAuth(int pos, bool useB)
        {
            bool retval = false;
            try
            {
            }
            catch
            {
            }
            return retval;

        }
       
        public void readAllBlocks()
        {
            try
            {

                for (int pos = 0; pos < numBlocks; pos++)
                {
                }
            }
            catch { }

        }
        /// <summary>
        /// Each input is a decimal block number and each output is "number=hex". A non-numeric
        /// entry throws inside the try and returns only the entries collected so far.
        /// </summary>
        public System.Collections.Specialized.StringCollection readBlocks(System.Collections.Specialized.StringCollection blocks) {
            StringCollection retval = new StringCollection();
            int cnt;
            string data;
            bool authFail = false;
            try
            {
                foreach (string block in blocks) {
                    data = "";
                    int pos = int.Parse(block);
                    cnt = 0;
                    bool success = false;
                    // cnt is 1 on the first test and 2 on the second, so each block gets exactly
                    // one read.
                    while ( (++cnt < 2) && (!authFail)) {
                        data = readBlock(pos);
                        if (data.Length > 0) {
                            success = true;
                            break;
                        }
                    }
                    // After the first empty read no later block is read. For blocks 3, 4 and 5,
                    // with 4 failing, the result is "3=<hex>", "4=", "5=".
                    if (!success)
                        authFail = true;
                    data = block + "=" + data;
                    retval.Add(data);
                }
            }
            catch
            {
            }

            return retval;

        }

		/// <summary>
		/// The byte cast keeps only the low 8 bits of pos, so 256 addresses block 0.
		/// </summary>
		public string readBlock(int pos)
        {
            string retval = "";
            try
            {
                mNfcV.Connect();

                byte[] cmd;
                // command
                cmd = new byte[] { 0x40, 0x20, (byte)pos };
                byte[] result = null;
                try
                {
                    result = mNfcV.Transceive(cmd);
                    // Only a 6-byte reply counts. Bytes 2–5 become 8 lowercase hex digits; any
                    // other length, or an exception, returns "".
                    if (result.Length == 6)
                    {      // for read block

                        for (int i = 2; i < result.Length; i++)
                        { // the result is 6 bytes long
                            retval += result[i].ToString("x2");    //Convert to Hex.  
                        }
                    }
                }
                catch
                {
                }
            }
            catch {}
              // Close runs even after a failed Connect, and its own exception is swallowed.
              try
            {
                mNfcV.Close();

            }
            catch { }
            return retval;
        }

        public string  stayQuiet(string id) {
            string retval = "";
            try
            {
                mNfcV.Connect();

                byte[] cmd;
                // command: stay quiet is sent addressed (flag 0x20), with the tag's id after it
                byte[] uid = StringToByteArray(id);
                // The id's bytes are copied in the order of the hex string. An odd-length id
                // throws in StringToByteArray, is caught by the outer catch, and the method
                // returns "".
                cmd = new byte[2 + uid.Length];
                cmd[0] = 0x60;
                cmd[1] = 0x02;
                System.Array.Copy(uid, 0, cmd, 2, uid.Length);
                byte[] result = null;
                try
                {
                    result = mNfcV.Transceive(cmd);
                    if (result.Length == 6)
                    {

                        for (int i = 2; i < result.Length; i++)
                        {
                            FSUtil.FSLog("response[" + i.ToString() + "]", result[i].ToString());
                            retval += result[i].ToString("x2");    //Convert to Hex.  
                        }
                    }
                }
                catch (System.Exception e)
                {
                    FSUtil.FSLog ("stayQuiet","exception: " + e.ToString());
                }
            }
            catch { }
            try
            {
                mNfcV.Close();
            }
            catch { }
            return retval;
        }


        /// <summary>
        /// An empty collection returns false, since bSuccess starts false. An entry without '=' or
        /// with a non-numeric position throws here uncaught, so the exception reaches the caller.
        /// </summary>
        public bool writeBlocks(StringCollection blocks)
        {
            bool bSuccess = false;
            double tStart = System.DateTime.Now.TimeOfDay.TotalMilliseconds;
            foreach (string block in blocks) {
                string[] items = block.Split('=');
                int pos = int.Parse(items[0]);
                string data = items[1];
                FSUtil.FSLog("write addr..",pos.ToString ());
                FSUtil.FSLog("write data..", data);
                bSuccess = writeBlock(pos, data);
                if (!bSuccess)
                {
                    FSUtil.FSLog("writeBlocks", "write fail - try again");
                    bSuccess = writeBlock(pos, data);
                    
                }
                // writeBlock reports success whenever Connect works, so only this read-back shows
                // whether the data landed. The read-back is uppercased, so data must use uppercase
                // hex to match.
                if (bSuccess) {
                    string readBack = readBlock(pos).ToUpper();
                    if (readBack != data)
                    {
                        bSuccess = false;
                    }
                    else bSuccess = true;
                }
                    // The first block that fails both writes or the comparison stops the loop.
                    // Blocks already written stay written, and false is returned.
                    if (!bSuccess)
                    {
                        FSUtil.FSLog("writeBlocks","write failure");
                        break;
                    }
            }
            double tEnd = System.DateTime.Now.TimeOfDay.TotalMilliseconds - tStart;
            FSUtil.FSLog("writeBlocks", "complete: " + tEnd.ToString());
            return bSuccess;
        }
        
        /// <summary>
        /// Two characters make one byte, high nibble first: "A1" gives (10 &lt;&lt; 4) + 1 = 161.
        /// </summary>
        public byte[] StringToByteArray(String hex)
        {
          if (hex.Length % 2 == 1)
             throw new System.Exception("The binary key cannot have an odd number of digits");

          byte[] arr = new byte[hex.Length >> 1];

          for (int i = 0; i < hex.Length >> 1; ++i)
          {
            arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
          }

          return arr;
        }

        public int GetHexVal(char hex)
        {

            // Codes below 58 ('0'–'9') subtract 48 and all others subtract 55, so 'A' (65) gives
            // 10 and 'F' (70) gives 15.
            int val = hex;
            return val - (val < 58 ? 48 : 55);
            // uppercase only
        }

        /// <summary>
        /// data needs at least 8 hex digits. Shorter data throws at the command line, outside any
        /// try, and digits after the eighth are ignored.
        /// </summary>
        public bool writeBlock(int pos, string data)
        {
            byte[] cmd = null;
            byte[] param = null;
            param = StringToByteArray(data);
            byte cmd0;
            switch (tagType)
            {
                case "icode":
                    cmd0 = 0x01;
                    break;
                case "tagit":
                    cmd0 = 0x40;
                    break;
                default:
                    cmd0 = 0x40;
                    break;
            }
            // The command is built from the first byte chosen by tagType, the fixed 0x21, the low
            // 8 bits of pos and four data bytes.
            cmd = new byte[] { cmd0, 0x21, (byte)pos, param[0], param[1],param[2],param[3] };
			bool success = false;

			try
			{
				mNfcV.Connect();
				byte[] result = null;
				
				try
				{
					result = mNfcV.Transceive(cmd);
				}
				catch {}
				// Reached even when Transceive threw, because that exception is swallowed and the
				// reply is never examined.
				success = true;
			}
			catch (System.Exception e)
			{
                FSUtil.FSLog("writeBlock error", e.ToString());
			}
            try
            {
                mNfcV.Close();
            }
            catch { }
            FSUtil.FSLog("Write Block #" + pos.ToString(), success.ToString());
			return success;
        }

     
		//----------------------------------------------------------------
		//	
		//
		//	Assorted utilities
		//
		//----------------------------------------------------------------
		
		public byte[] getDefaultKey()
		{
			// Copies the library's default MIFARE Classic key into a plain byte array.
			IList<byte> key = MifareClassic.KeyDefault;
			byte[] keyBytes = new byte[key.Count];
			for (int i=0; i<key.Count; i++)
				keyBytes[i] = key[i];
			return keyBytes;
		}
		
		/// <summary>
		/// Produces two uppercase characters per byte, so the byte 10 becomes "0A". A null array
		/// throws.
		/// </summary>
		public string toHexString(byte[] bytes)
		{
			char[] hexArray = {'0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'};
			
			char[] hexChars = new char[bytes.Length * 2];
			for ( int j = 0; j < bytes.Length; j++ ) {
				int v = bytes[j] & 0xFF;
				hexChars[j * 2] = hexArray[v / 16];
				hexChars[j * 2 + 1] = hexArray[v % 16];
			}
			return new string (hexChars);
		}

        public static NdefRecord createRecord(string text)
		{
			UTF8Encoding utf8 = new UTF8Encoding();
			string lang = "en";	
			
			byte[] textBytes = utf8.GetBytes (text);
			byte[] langBytes = utf8.GetBytes(lang);
			
			int textLength = textBytes.Length;
			int langLength = langBytes.Length;
			
			// Laid out as one status byte, the language and then the text. With "en" the status
			// byte is 2 and its high bit stays clear, which marks UTF-8 text under the NDEF text
			// record format.
			byte[] payload = new byte[1 + langLength + textLength];
			
			// set status byte (see NDEF spec for actual bits)
			payload[0] = (byte) langLength;
			
			
			// copy langbytes and textbytes into payload
			System.Array.Copy(langBytes, 0, payload, 1, langLength);
			System.Array.Copy(textBytes, 0, payload, 1 + langLength, textLength);
			
			// A well-known record of type "T" with an empty id, which is the layout readTag
			// expects.
			NdefRecord record = new NdefRecord(NdefRecord.TnfWellKnown,utf8.GetBytes("T"), new byte[0],
			                                   payload);
			
			return record;
		}       
	}
}

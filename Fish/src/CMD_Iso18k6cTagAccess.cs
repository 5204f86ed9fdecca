namespace Fish
{
	public class CMD_Iso18k6cTagAccess
	{
		public CMD_Iso18k6cTagAccess()
		{
		}

		/// <summary>
		/// Wraps one inventory action byte, for example new Action(Action.StartInventory) sends 0x01.
		/// </summary>
		public class Action
	    {
	        public Action(byte bAction)
	        {
	            this.bAction = bAction;
	        }
	        
	        public byte bAction;
	        
	        public static byte StartInventory = 0x01;
	    };
	    
		/// <summary>
		/// Wraps one memory bank byte; the MiniMe reads and writes the user bank (0x03).
		/// </summary>
		public class MemoryBank
	    {
	        public MemoryBank(byte bMemoryBank)
	        {
	            this.bMemoryBank = bMemoryBank;
	        }
	        
	        public byte bMemoryBank;
	        
	        public static byte User = 0x03;
	    };
	    
	    public class RFID_18K6CTagInventory : MtiCmd
	    {
	        public RFID_18K6CTagInventory(UsbCommunication usbComm)
	        {
	            usb = usbComm;
	            mCmdHead = CmdHead.RFID_18K6CTagInventory;
	        }
	        
	        public bool setCmd(Action action)
	        {
	            mParam.Clear();
	            mParam.Add(action.bAction);
	            composeCmd();
	            delay(200);
	            return checkStatus();
	        }
	        
	        /// <summary>
	        /// The number of tags the reader saw is byte 3 of the reply.
	        /// </summary>
	        public int getTagNumber()
	        {
	            return mResponse[3];
	        }
	        
	        /// <summary>
	        /// Byte 4 is the length in bytes of the PC word and the EPC, the PC word is bytes 5-6 and
	        /// the EPC starts at byte 7. The EPC comes back as uppercase hex with a space after each
	        /// word, as responseData writes it: "3000 1234 ".
	        /// </summary>
	        public string getTagId()
	        {
	            string strId = "";
	            int end = 5 + mResponse[4];
	            for (int i = 7; i < end && i < mResponse.Length; i++)
	            {
	                strId = strId + mResponse[i].ToString("X2") + (((i - 7) % 2) != 1 ? "" : " ");
	            }
	            return strId;
	        }
	    };
	    
	    public class RFID_18K6CTagRead : MtiCmd
	    {
	        public RFID_18K6CTagRead(UsbCommunication usbComm)
	        {
	            usb = usbComm;
	            mCmdHead = CmdHead.RFID_18K6CTagRead;
	        }
	        
	        /// <summary>
	        /// Sends the bank, the word address, the access password high byte first, then the word
	        /// count. The words read come back from byte 4 (see responseData).
	        /// </summary>
	        public bool setCmd(MemoryBank memoryBank, byte address, long password, byte length)
	        {
	            mParam.Clear();
	            mParam.Add(memoryBank.bMemoryBank);
	            mParam.Add(address);
	            for (int i = 3; i >= 0; i--)
	                mParam.Add((byte)(password >> (i * 8)));
	            mParam.Add(length);
	            composeCmd();
	            delay(200);
	            return checkStatus();
	        }
	    };
	    
	    public class RFID_18K6CTagWrite : MtiCmd
	    {
	        public RFID_18K6CTagWrite(UsbCommunication usbComm)
	        {
	            usb = usbComm;
	            mCmdHead = CmdHead.RFID_18K6CTagWrite;
	        }
	        
	        /// <summary>
	        /// Sends the bank, the word address, the access password high byte first, the word count
	        /// (data.Length / 2), then the data bytes in order.
	        /// </summary>
	        public bool setCmd(MemoryBank memoryBank, byte address, long password, byte[] data)
	        {
	            mParam.Clear();
	            mParam.Add(memoryBank.bMemoryBank);
	            mParam.Add(address);
	            for (int i = 3; i >= 0; i--)
	                mParam.Add((byte)(password >> (i * 8)));
	            mParam.Add((byte)(data.Length / 2));
	            foreach (byte b in data)
	            {
	                mParam.Add(b);
	            }
	            composeCmd();
	            delay(200);
	            return checkStatus();
	        }
	    };
	}
}

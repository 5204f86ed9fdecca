/*
 * Wraps reader firmware-access commands as MtiCmd subclasses: each constructor stores the
 * UsbCommunication link and fixes the command header, and each setCmd appends its argument bytes
 * to mParam before calling composeCmd. ModuleId holds one module byte, with shared byte codes for
 * firmware, hardware and OEM configuration. Most setCmd methods return true once composeCmd runs.
 * The OEM write rejects out-of-range addresses first, and the OEM read waits, returns checkStatus
 * and exposes the returned byte through getData.
 */
namespace Fish
{
	public class CMD_FwAccess
	{
		public CMD_FwAccess()
		{
		}

		/// <summary>
		/// Wraps one module byte; the constructor is private, so only code inside this class can
		/// create one, and the static fields hold the codes 0x00 to 0x03.
		/// </summary>
		public class ModuleId                                               
	    {
		    private ModuleId(byte bModuleId)                                
	        {
	            this.bModuleId = bModuleId;
	        }
	        
	        public byte bModuleId;                                          
	        
	        public static byte FirmwareId = 0x00;                           
	        public static byte HardwareId = 0x01;                           
	        public static byte OEMCfgId = 0x02;                             
	        public static byte OEMCfgUpdateId = 0x03;                       
	    };
	    
	    public class RFID_MacGetModuleID : MtiCmd                         
	    {
	        public RFID_MacGetModuleID(UsbCommunication usbComm)              
	        {
	            usb = usbComm;
	            mCmdHead = CmdHead.RFID_MacGetModuleID;
	        }
	        
	        /// <summary>
	        /// Appends the module byte as the only argument this method adds, then composes; it
	        /// returns true without checking anything.
	        /// </summary>
	        public bool setCmd(ModuleId moduleId)                           
	        {
	            mParam.Add(moduleId.bModuleId);
	            composeCmd();
	            return true;
	        }
	    };
	    
	    public class RFID_MacGetDebugValue : MtiCmd                       
	    {
	        public RFID_MacGetDebugValue(UsbCommunication usbComm)         
	        {
	            usb = usbComm;
	            mCmdHead = CmdHead.RFID_MacGetDebugValue;
	        }
	        
	        public bool setCmd()                                            
	        {
	            composeCmd();
	            return true;
	        }
	    };
	    
	    public class RFID_MacBypassWriteRegister : MtiCmd                 
	    {
	        public RFID_MacBypassWriteRegister(UsbCommunication usbComm)   
	        {
	            usb = usbComm;
	            mCmdHead = CmdHead.RFID_MacBypassWriteRegister;
	        }
	        
	        /// <summary>
	        /// Parameters are the register address followed by every byte of regData in array
	        /// order, e.g. address 0x10 with {0xAA, 0xBB} adds 0x10, 0xAA, 0xBB.
	        /// </summary>
	        public bool setCmd(byte regAddress, byte[] regData)             
	        {
	            mParam.Add(regAddress);
	            foreach (byte b in regData)
				{
					mParam.Add(b);
				}
	            
	            composeCmd();
	            return true;
	        }
	    };
	    
	    public class RFID_MacBypassReadRegister : MtiCmd                  
	    {
	        public RFID_MacBypassReadRegister(UsbCommunication usbComm)    
	        {
	            usb = usbComm;
	            mCmdHead = CmdHead.RFID_MacBypassReadRegister;
	        }
	        
	        public bool setCmd(byte regAddress)                             
	        {
	            mParam.Add(regAddress);
	            composeCmd();
	            return true;
	        }
	    };
	    
	    public class RFID_MacWriteOemData : MtiCmd                        
	    {
	        public RFID_MacWriteOemData(UsbCommunication usbComm)          
	        {
	            usb = usbComm;
	            mCmdHead = CmdHead.RFID_MacWriteOemData;
	        }
	        
	        public bool setCmd(int oemCfgAddress, byte oemCfgData)          
	        {
	            // Addresses outside 128 to 2047 return false before any byte is added, so nothing
	            // is composed for them.
	            if ((oemCfgAddress < 128) || (oemCfgAddress > 2047))        
	            {
	                return false;                                           
	            }
	            
	            // The address goes low byte first: 291 (0x0123) adds 0x23 then 0x01, and the upper
	            // bound 2047 (0x07FF) fits in these two bytes.
	            for (int i = 0; i < 2; i++)                                 
	            {
	                mParam.Add((byte)(oemCfgAddress >> (i * 8)));           
	            }
	            // The single data byte follows the two address bytes.
	            mParam.Add(oemCfgData);                                     
	            
	            composeCmd();                                               
	            return true;                                                
	        }
	    };
	    
	    public class RFID_MacReadOemData : MtiCmd                         
	    {
	        public RFID_MacReadOemData(UsbCommunication usbComm)           
	        {
	            usb = usbComm;
	            mCmdHead = CmdHead.RFID_MacReadOemData;
	        }
	        
	        public bool setCmd(int oemCfgAddress)                           
	        {
	            // Reads accept 0 to 8191, a wider range than the write's 128 to 2047; outside it
	            // the method returns false without composing.
	            if ((oemCfgAddress < 0) || (oemCfgAddress > 8191))          
	            {
	                return false;                                           
	            }
	            
	            // Unlike the write, the address goes high byte first: 291 (0x0123) adds 0x01 then
	            // 0x23.
	            for (int i = 1; i >= 0; i--)                                
	            {
	                mParam.Add((byte)(oemCfgAddress >> (i * 8)));           
	            }
	            
	            composeCmd();
	            
	            // Waits via delay(50) between composing and the status check; the result is what
	            // checkStatus reports, not a fixed true.
	            delay(50);                                                 
	            return checkStatus();
	        }
	        
	        /// <summary>
	        /// Returns the byte at index 3 of mResponse, so call it only after setCmd has returned
	        /// true.
	        /// </summary>
	        public byte getData()                                         
	        {
	            return mResponse[3];
	        } 
	    };
	    
	    public class RFID_MacSoftReset : MtiCmd                           
	    {
	        public RFID_MacSoftReset(UsbCommunication usbComm)             
	        {
	            usb = usbComm;
	            mCmdHead = CmdHead.RFID_MacSoftReset;
	        }
	        
	        /// <summary>
	        /// Takes no arguments and returns true once composeCmd has run.
	        /// </summary>
	        public bool setCmd()                                            
	        {
	            composeCmd();
	            return true;                                                
	        }
	    };
	    
	    public class RFID_MacEnterUpdateMode : MtiCmd                     
	    {
	        public RFID_MacEnterUpdateMode(UsbCommunication usbComm)       
	        {
	            usb = usbComm;
	            mCmdHead = CmdHead.RFID_MacEnterUpdateMode;
	        }
	        
	        public bool setCmd()                                            
	        {
	            composeCmd();
	            return true;                                                
	        }
	    };
	}
}

/*
 * Wraps reader power-management commands as MtiCmd subclasses that each send one power-state byte.
 * Each setCmd clears mParam, adds the byte from a PowerState, calls composeCmd, waits via
 * delay(200) and returns what checkStatus reports, so a failure reaches the caller as false.
 */
namespace Fish
{
	public class CMD_PwrMgt
	{
		public CMD_PwrMgt()
		{
		}

		/// <summary>
		/// Carries one state byte; the static fields give the codes Ready 0x00, Standby 0x01 and
		/// Sleep 0x02, e.g. new PowerState(PowerState.Sleep) carries 0x02.
		/// </summary>
		public class PowerState                                             
	    {
	        public PowerState(byte bPowerState)                        
	        {
	            this.bPowerState = bPowerState;
	        }
	        
	        public byte bPowerState;                                        
	        
	        public static byte Ready = 0x00;                                
	        public static byte Standby = 0x01;                              
	        public static byte Sleep = 0x02;                                
	    };
	    
	    public class RFID_PowerEnterPowerState : MtiCmd                   
	    {
	        public RFID_PowerEnterPowerState(UsbCommunication usbComm)     
	        {
	            usb = usbComm;
	            mCmdHead = CmdHead.RFID_PowerEnterPowerState;
	        }
	        
	        public bool setCmd(PowerState powerState)                       
	        {
	            // Clearing first leaves the state byte as the only parameter even when the same
	            // object is reused.
	            mParam.Clear();
	            mParam.Add(powerState.bPowerState);
	            composeCmd();
	            delay(200);
	            return checkStatus();
	        }
	    };
	    
	    public class RFID_PowerSetIdleTime : MtiCmd                       
	    {
	        public RFID_PowerSetIdleTime(UsbCommunication usbComm)         
	        {
	            usb = usbComm;
	            mCmdHead = CmdHead.RFID_PowerSetIdleTime;
	        }
	        
	        /// <summary>
	        /// Uses the same steps and the same PowerState byte as the power-state command; only
	        /// the header set in the constructor differs.
	        /// </summary>
	        public bool setCmd(PowerState powerState)                       
	        {
	            mParam.Clear();
	            mParam.Add(powerState.bPowerState);
	            composeCmd();
	            delay(200);
	            return checkStatus();
	        }
	    };
	    
	    public class RFID_PowerGetIdleTime : MtiCmd                       
	    {
	        public RFID_PowerGetIdleTime(UsbCommunication usbComm)         
	        {
	            usb = usbComm;
	            mCmdHead = CmdHead.RFID_PowerGetIdleTime;
	        }
	        
	        public bool setCmd(PowerState powerState)                       
	        {
	            mParam.Clear();
	            mParam.Add(powerState.bPowerState);
	            composeCmd();
	            delay(200);
	            return checkStatus();
	        }
	    };
	}
}

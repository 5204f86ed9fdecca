namespace Fish
{
    /// <summary>
    /// Opcode bytes sent as the first byte of each frame. checkStatus only accepts a reply whose
    /// first byte is the opcode plus one.
    /// </summary>
    public class CmdHead
    {
        //cmd  class Head byte
        //cmd  class name
        //note
        //radio0x-0x3F
        //antennaPort 0x40-0x7F
        //18K6C0x80-0xBF
        //18K6b0xC0-0xC6
        //mac 0xD0-0xDF
        //eng 0xE0-0xEF
        //power management 0xF0-0xF8
        //cmd.RFID_RadioSetRegion 0xA8
        public static byte RFID_RadioSetRegion = 0xA8;
        //cmd.RFID_RadioGetRegion 0xAA
        public static byte RFID_RadioGetRegion = 0xAA;
        /// <summary>
        /// Used by setPowerLevel. The frame carries a single power byte after the length.
        /// </summary>
        public static byte RFID_AntennaPortSetPowerLevel = 0xC0;
        public static byte RFID_AntennaPortGetPowerLevel = 0xC2;
        //Antenna Port Cmd
        public static byte RFID_AntennaPortSetFrequency = 0x41;
        //cmd.RFID_AntennaPortSetOperation = (byte)0xE4;
        public static byte RFID_AntennaPortSetOperation = 0xE4;
        //cmd.RFID_AntennaPortCtrlPowerState 0x18
        public static byte RFID_AntennaPortCtrlPowerState = 0x18;
        //cmd.RFID_AntennaPortTransmitPattern = (byte)0xE6;
        public static byte RFID_AntennaPortTransmitPattern = 0xE6;
        //cmd.RFID_AntennaPortTransmitPulse = (byte)0xEA;
        public static byte RFID_AntennaPortTransmitPulse = 0xEA;
        //EPC Cmd
        //cmd.RFID_18K6CSetQueryParameter = (byte)0x59;
        public static byte RFID_18K6CSetQueryParameter = 0x59;
        //cmd.RFID_18K6CTagInventory = (byte)0x31;
        public static byte RFID_18K6CTagInventory = 0x31;
        //cmd.RFID_18K6CTagInventoryRSSI = (byte)0x43;
        public static byte RFID_18K6CTagInventoryRSSI = 0x43;
        //cmd.RFID_18K6CTagSelect = (byte)0x33;
        public static byte RFID_18K6CTagSelect = 0x33;
        //cmd.RFID_18K6CTagRead = (byte)0x37;
        public static byte RFID_18K6CTagRead = 0x37;
        //cmd.RFID_18K6CTagWrite = (byte)0x35;
        public static byte RFID_18K6CTagWrite = 0x35;
        //cmd.RFID_18K6CTagKill = (byte)0x3D;
        public static byte RFID_18K6CTagKill = 0x3D;
        //cmd.RFID_18K6CTagLock = (byte)0x3B;
        public static byte RFID_18K6CTagLock = 0x3B;
        //cmd.RFID_18K6CTagBlockWrite = (byte)0x70;
        public static byte RFID_18K6CTagBlockWrite = 0x70;
        //cmd.RFID_18K6CTagNXPCommand = (byte)0x45;
        public static byte RFID_18K6CTagNXPCommand = 0x45;
        // cmd.RFID_18K6CTagNXPTriggerEASAlarm = (byte)0x72;
        public static byte RFID_18K6CTagNXPTriggerEASAlarm = 0x72;
        //18K6B Cmd
        //cmd.RFID_18K6BTagInventory = (byte)0x3F;
        public static byte RFID_18K6BTagInventory = 0x3F;
        //cmd.RFID_18K6BTagRead = (byte)0x49;
        public static byte RFID_18K6BTagRead = 0x49;
        //cmd.RFID_18K6BTagWrite = (byte)0x47;
        public static byte RFID_18K6BTagWrite = 0x47;
        //MAC CMD
        //cmd.RFID_MacGetModuleID = (byte)0x10;
        public static byte RFID_MacGetModuleID = 0x10;
        //cmd.RFID_MacGetDebugValue = (byte)0xA2;
        public static byte RFID_MacGetDebugValue = 0xA2;
        //cmd.RFID_MacBypassWriteRegister = (byte)0x1A;
        public static byte RFID_MacBypassWriteRegister = 0x1A;
        //cmd.RFID_MacBypassReadRegister = (byte)0x1C;
        public static byte RFID_MacBypassReadRegister = 0x1C;
        //cmd.RFID_MacWriteOemData = (byte)0xA4;
        public static byte RFID_MacWriteOemData = 0xA4;
        //cmd.RFID_MacReadOemData = (byte)0xA6;
        public static byte RFID_MacReadOemData = 0xA6;
        //cmd.RFID_MacSoftReset = (byte)0xA0;
        public static byte RFID_MacSoftReset = 0xA0;
        //cmd.RFID_MacEnterUpdateMode = (byte)0xD0;
        public static byte RFID_MacEnterUpdateMode = 0xD0;
        //cmd.RFID_EngSetExternalPA = (byte)0xE0;
        public static byte RFID_EngSetExternalPA = 0xE0;
        //cmd.RFID_EngGetAmbientTemp = (byte)0xE2;
        public static byte RFID_EngGetAmbientTemp = 0xE2;
        //cmd.RFID_EngGetForwardRFPower = (byte)0xEC;
        public static byte RFID_EngGetForwardRFPower = 0xEC;
        //cmd.RFID_EngTransmitSerialPattern = (byte)0xE8;
        public static byte RFID_EngTransmitSerialPattern = 0xE8;
        //cmd.RFID_EngWriteFullOemData = (byte)0xEE;
        public static byte RFID_EngWriteFullOemData = 0xEE;
        //RFID_POWER_ENTER_POWER_STATE
        public static byte RFID_PowerEnterPowerState = 0x02;
        //RFID_POWER_SET_IDLE_TIME
        public static byte RFID_PowerSetIdleTime = 0x04;
        //RFID_POWER_GET_IDLE_TIME
        public static byte RFID_PowerGetIdleTime = 0x06;
        /// <summary>
        /// The opcodes are read through the static fields. Those fields are not readonly, so
        /// changing one changes every later command of that kind.
        /// </summary>
        private byte byte1st;
        private CmdHead(byte byte1st)
        {
            this.byte1st = byte1st;
        }
        public byte get1stCmd()
        {
            return byte1st;
        }
    }
}

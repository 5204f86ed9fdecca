/*
 * Builds the reader's antenna-port commands. Each one is an MtiCmd subclass whose constructor
 * stores the UsbCommunication and takes its head byte from CmdHead. A caller creates a command
 * object and calls setCmd. setCmd appends the parameter bytes to mParam in wire order and has
 * composeCmd frame and send them. Only the two power-level commands wait and read a reply through
 * checkStatus; the others return true as soon as the frame is sent. The nested Mask, Modulation,
 * Operation and State classes each carry the one byte that is sent, next to named constant values
 * for it.
 */
using System;
using Android.Widget;

namespace Fish
{
    public class CMD_AntPortOp
    {
        /// <summary>
        /// Only bMask is sent, by RFID_AntennaPortSetFrequency; the other fields are named values,
        /// each a separate bit.
        /// </summary>
        public class Mask
        {
            public byte bMask;
            public byte NoSpecificValue = 0x00;
            public byte RssiScan = 0x01;
            public byte ReflectedPowerScan = 0x02;
            public byte AddFrequency = 0x04;
            public byte ClearChannelList = 0x08;
            Mask(byte bMask)
            {
                this.bMask = bMask;
            }
        }
        /// <summary>
        /// RFID_AntennaPortSetOperation sends bModulation, followed by Operation's bOperation.
        /// </summary>
        public class Modulation
        {
            public byte bModulation;
            public byte Disable = 0x00;
            public byte Enable = 0x01;
            Modulation(byte bModulation)
            {
                this.bModulation = bModulation;
            }
        }
        public class Operation
        {
            public byte bOperation;
            public byte Disable = 0x00;
            public byte Enable = 0x01;
            Operation(byte bOperation)
            {
                this.bOperation = bOperation;
            }
        }
        /// <summary>
        /// RFID_AntennaPortCtrlPowerState sends only bState; PowerOff and PowerOn are the named
        /// values.
        /// </summary>
        public class State
        {
            public byte bState;
            public byte PowerOff = 0x00;
            public byte PowerOn = 0xFF;
            State(byte bState)
            {
                this.bState = bState;
            }
        }

        public class RFID_AntennaPortSetPowerLevel : MtiCmd
        {
            public RFID_AntennaPortSetPowerLevel(UsbCommunication usbComm)
            {
                usb = usbComm;
                mCmdHead = CmdHead.RFID_AntennaPortSetPowerLevel;
            }
            /// <param name="powerLevel">0-19 dbm</param>
            public bool setCmd(byte powerLevel)
            {
                // The single parameter makes a three-byte frame, so powerLevel 5 gives C0 03 05.
                // The 2000 ms wait comes before checkStatus, which itself polls for only about 200
                // ms. A true result needs reply head C1 and status 0.
                mParam.Add(powerLevel);
                composeCmd();
                delay(2000);
                return checkStatus();
            }
        }
        class RFID_AntennaPortGetPowerLevel : MtiCmd
        {

            public RFID_AntennaPortGetPowerLevel(UsbCommunication usbComm)
            {
                usb = usbComm;
                mCmdHead = CmdHead.RFID_AntennaPortGetPowerLevel;
            }
            public Boolean setCmd()
            {
                composeCmd();
                delay(200);
                return checkStatus();
            }
            /// <summary>
            /// Index 3 is the first byte after the status byte at index 2 of the last reply, so it
            /// is meaningful only after setCmd has returned true.
            /// </summary>
            public int getPowerLevel()
            {
                return mResponse[3];
            }

        }

        class RFID_AntennaPortSetFrequency : MtiCmd
        {

            public RFID_AntennaPortSetFrequency(UsbCommunication usbComm)
            {
                usb = usbComm;
                mCmdHead = CmdHead.RFID_AntennaPortSetFrequency;
            }
            /// <summary>
            /// Wire order is mask, three frequency bytes, rssi, then padding, so n padding bytes
            /// give a length byte of 7 + n. An empty padding array adds nothing. True is returned
            /// without reading any reply.
            /// </summary>
            public bool setCmd(Mask mask, int freq, byte rssi, byte[] padding)
            {
                mParam.Add(mask.bMask);
                processFreq(freq);
                mParam.Add(rssi);
                processPadding(padding);
                composeCmd();
                return true;
            }
            /// <summary>
            /// Least significant byte first, and only the low 24 bits: 915250 (0x0DF732) goes out
            /// as 32 F7 0D.
            /// </summary>
            private void processFreq(int freq)
            {
                for (int i = 0; i < 3; i++)
                    mParam.Add((byte)(freq >> (i * 8)));
            }
            private void processPadding(byte[] padding)
            {
                for (int i = 0; i < padding.Length; i++)
                    mParam.Add(padding[i]);
            }
        }


        class RFID_AntennaPortSetOperation : MtiCmd
        {

            public RFID_AntennaPortSetOperation(UsbCommunication usbComm)
            {
                usb = usbComm;
                mCmdHead = CmdHead.RFID_AntennaPortSetOperation;
            }
            public bool setCmd(Modulation modulation, Operation operation)
            {
                mParam.Add(modulation.bModulation);
                mParam.Add(operation.bOperation);
                composeCmd();
                return true;
            }
        }

        class RFID_AntennaPortCtrlPowerState : MtiCmd
        {

            public RFID_AntennaPortCtrlPowerState(UsbCommunication usbComm)
            {
                usb = usbComm;
                mCmdHead = CmdHead.RFID_AntennaPortCtrlPowerState;
            }
            public bool setCmd(State state)
            {

                mParam.Add(state.bState);
                composeCmd();
                return true;
            }
        }

        class RFID_AntennaPortTransmitPattern : MtiCmd
        {

            public RFID_AntennaPortTransmitPattern(UsbCommunication usbComm)
            {
                usb = usbComm;
                mCmdHead = CmdHead.RFID_AntennaPortTransmitPattern;
            }

            public bool setCmd(int dwellTime)
            {
                processDwellTime(dwellTime);
                composeCmd();
                return true;
            }
            /// <summary>
            /// Unlike the frequency, the dwell time goes out most significant byte first and only
            /// its low 16 bits: 1000 (0x03E8) is sent as 03 E8.
            /// </summary>
            private void processDwellTime(int dwellTime)
            {

                for (int i = 1; i >= 0; i--)
                    mParam.Add((byte)(dwellTime >> (i * 8)));
            }
        }

        class RFID_AntennaPortTransmitPulse : MtiCmd
        {

            public RFID_AntennaPortTransmitPulse(UsbCommunication usbComm)
            {
                usb = usbComm;
                mCmdHead = CmdHead.RFID_AntennaPortTransmitPulse;
            }

            /// <summary>
            /// Same frame as RFID_AntennaPortTransmitPattern under another head byte: two
            /// dwell-time bytes, with true returned once sent.
            /// </summary>
            public bool setCmd(int dwellTime)
            {
                processDwellTime(dwellTime);
                composeCmd();
                return true;
            }
            private void processDwellTime(int dwellTime)
            {

                for (int i = 1; i >= 0; i--)
                    mParam.Add((byte)(dwellTime >> (i * 8)));
            }
        }
    }
}

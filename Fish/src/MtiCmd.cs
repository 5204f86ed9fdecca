/*
 * Base for reader commands. A subclass sets usb and mCmdHead, adds parameter bytes to mParam, and
 * calls composeCmd to frame and send them. checkStatus waits for the USB side to clear
 * threadRequestUsb and stores the reply in mResponse. It accepts the reply only when the reply
 * head equals the sent head plus one and the status byte is 0. getStatus, responseData and
 * getResponse read that stored reply, so they mean something only after checkStatus. strCmd and
 * byteCmd convert between bytes and hex text.
 */
using System;
using System.Collections;

namespace Fish
{
	public abstract class MtiCmd
	{
		private static bool DEBUG = false;

		private static int CMD_LENGTH = 64;
		private static int RESPONSE_LENGTH = 64;
		public UsbCommunication usb;
		private byte mStatus;
		private string mStrStatus;
		protected byte mCmdHead;
		/// <summary>
		/// Only the constructors clear mParam, while setCmd methods append to it, so each command
		/// object serves a single send.
		/// </summary>
		protected ArrayList mParam = new ArrayList();
		/// <summary>
		/// Holds the head byte, the length byte and the parameters, so at most 62 parameters fit.
		/// </summary>
		protected byte[] mFinalCmd = new byte[CMD_LENGTH];
		protected byte[] mResponse = new byte[RESPONSE_LENGTH];

		public MtiCmd (UsbCommunication usbComm)
		{
			usb = usbComm;
			mParam.Clear ();

		}

		public MtiCmd() {
			mParam.Clear ();
		}
		protected void composeCmd() 
		{
			try {
				mFinalCmd[0] = mCmdHead;
				// The length byte counts the head and itself, so two parameters give 4. Only that
				// many bytes are passed to sendCmd, out of the 64-byte buffer.
				mFinalCmd[1] = (byte)(mParam.Count + 2);
				for (int i = 0; i < mParam.Count; i++) {
					mFinalCmd [i + 2] = Convert.ToByte (mParam [i]);
				}
				usb.sendCmd(mFinalCmd, mParam.Count + 2);
				// Set after sending; checkStatus waits for it to go false before reading the
				// reply.
				usb.threadRequestUsb = true;

				FSUtil.FSLog(UsbCommunication.TAG, "TX: " + strCmd(mFinalCmd));
			} 
			catch (Exception ex) {
				// More than 62 parameters lands here as an index error. It is raised before
				// sendCmd, so nothing is sent.
				FSUtil.FSLog ("composeCmd error", ex.ToString ());
				FSUtil.FSLog ("composeCmd error", mCmdHead + " " + mParam.Count);
			}

		}

		public bool checkStatus() {
			try {
				bool ret = false;
				int j = 0;

				// Polls every 10 ms and stops after 20 polls, about 200 ms. On timeout it still
				// takes whatever getResponse returns.
				while (usb.threadRequestUsb) {
					if (++j > 20) {
						FSUtil.FSLog ("checkStatus", "threadRequestUsb timeout");
						break;
					}
					System.Threading.Thread.Sleep(10);
				}
				getDataFromUsb ();
				// Clears the flag and the USB buffer so the next command does not see this reply.
				usb.threadRequestUsb = false;
				usb.clearBuffer ();
				if (mResponse.Length == 0 || mResponse == null) {
					FSUtil.FSLog ("checkStatus", "mResponse Length 0 - returning... this shouldn't happen");
					return false;
				}

				if (DEBUG)
					FSUtil.FSLog ("checkStatus mResponse", "Length: " + mResponse.Length);

				// Reply layout: head at index 0, status at index 2, and command data from index 3
				// on.
				mStatus = mResponse [2];

				getStatus ();
				// A reply to head 0xC2 must start with 0xC3. A matching head with a nonzero status
				// also gives false, leaving that status text in mStrStatus.
				if ((mResponse [0] == (mFinalCmd [0] + 1))) {
					if (mStatus == 0)
						ret = true;
					else {
						ret = false;
                    }
				}
				else {
					ret = false;
				}

				if (DEBUG && !ret)
					FSUtil.FSLog ("checkStatus", "false: mResponse: " + mResponse [0] + " mFinalCmd: " + mFinalCmd [0] + " mStatus: " + mStatus);

				return ret;
			} 
			catch (Exception ex) {
				FSUtil.FSLog ("checkStatus error", ex.ToString ());
				return false;
			}
		}

		private byte[] getDataFromUsb() {
			mResponse = usb.getResponse();
			FSUtil.FSLog(UsbCommunication.TAG, "RX: " + strCmd(mResponse));
			return mResponse;
		}

		public byte[]  getResponse() {
			return mResponse;
		}

		/// <summary>
		/// Turns length × 2 bytes from index 4 into hex text, two digits per byte with a space
		/// after every second byte. Bytes 7B 22 with length 1 give "7B22 ". The conditional adds
		/// the leading zero that ToHexString leaves off for 0x00–0x0F.
		/// </summary>
		public String responseData(int length) {
			string strData = "";
			for (int i = 0; i < (length * 2); i++) {
				strData = strData + (((mResponse[4 + i] & 0xFF) >= 0x00 && (mResponse[4 + i] & 0xFF) <= 0x0F) ? "0" + Java.Lang.Integer.ToHexString(0xFF & mResponse[4 + i]) : Java.Lang.Integer.ToHexString(0xFF & mResponse[4 + i])) + (((i % 2) != 1) ? "" : " ");
			}
			return strData.ToUpper();
		}

		public String getStatus() {
			// A code not listed keeps the previous mStrStatus, which is null until a listed code
			// has been seen.
			switch (mStatus) {
            case 0:
                mStrStatus = "RFID_STATUS_OK";
                break;
            case 1:
                mStrStatus = "RFID_ERROR_18K6C_REQRN";
                break;
            case 2:
                mStrStatus = "RFID_ERROR_18K6C_ACCESS";
                break;
            case 3:
                mStrStatus = "RFID_ERROR_18K6C_KILL";
                break;
            case 4:
                mStrStatus = "RFID_ERROR_18K6C_NOREPLY";
                break;
            case 5:
                mStrStatus = "RFID_ERROR_18K6C_LOCK";
                break;
            case 6:
                mStrStatus = "RFID_ERROR_18K6C_BLOCKWRITE";
                break;
            case 7:
                mStrStatus = "RFID_ERROR_18K6C_BLOCKERASE";
                break;
            case 8:
                mStrStatus = "RFID_ERROR_18K6C_READ";
                break;
            case 9:
                mStrStatus = "RFID_ERROR_18K6C_SELECT";
                break;
            case 10:
                mStrStatus = "RFID_ERROR_SYS_CHANNEL_TIMEOUT";
                break;
            case 14:
                mStrStatus = "RFID_ERROR_CMD_INVALID_DATA_LENGTH";
                break;
            case 15:
                mStrStatus = "RFID_ERROR_CMD_INVALID_PARAMETER";
                break;
            case 17:
                mStrStatus = "RFID_ERROR_18K6B_INVALID_CRC";
                break;
            case 18:
                mStrStatus = "RFID_ERROR_18K6B_RFICREG_FIFO";
                break;
            case 19:
                mStrStatus = "RFID_ERROR_18K6B_NO_RESPONSE";
                break;
            case 20:
                mStrStatus = "RFID_ERROR_18K6B_NO_ACKNOWLEDGE";
                break;
            case 21:
                mStrStatus = "RFID_ERROR_18K6B_PREAMBLE";
                break;
            case 32:
                mStrStatus = "RFID_ERROR_18K6C_EASCODE";
                break;
            case 160:
                mStrStatus = "RFID_ERROR_HWOPT_READONLY_ADDRESS";
                break;
            case 161:
                mStrStatus = "RFID_ERROR_HWOPT_UNSUPPORTED_REGION";
                break;
            case 254:
                mStrStatus = "RFID_ERROR_SYS_SECURITY_FAILURE";
                break;
            case 255:
                mStrStatus = "RFID_ERROR_SYS_MODULE_FAILURE";
                break;
            case 128:
                mStrStatus = "RFID_ERROR_6CTAG_OTHER_ERROR";
                break;
            case 131:
                mStrStatus = "RFID_ERROR_6CTAG_MEMORY_OVERRUN";
                break;
            case 132:
                mStrStatus = "RFID_ERROR_6CTAG_MEMORY_LOCKED";
                break;
            case 139:
                mStrStatus = "RFID_ERROR_6CTAG_INSUFFICIENT_POWER";
                break;
            case 143:
                mStrStatus = "RFID_ERROR_6CTAG_NONSPECIFIC_ERROR";
                break;
			}
			return mStrStatus;
		}

        /// <summary>
        /// Every byte, the last one included, is followed by a space; used for the TX/RX log lines.
        /// </summary>
        public static string strCmd(byte[] BtoS) {
			string strData = "";
			for (int i = 0; i < BtoS.Length; i++) {
				strData = strData + (((BtoS[i] & 0xFF) >= 0x00 && (BtoS[i] & 0xFF) <= 0x0F) ? "0" + Java.Lang.Integer.ToHexString(0xFF & BtoS[i]) : Java.Lang.Integer.ToHexString(0xFF & BtoS[i])) + ((i != BtoS.Length) ? " " : "");
			}
			return strData.ToUpper();
		}

		/// <summary>
		/// Reads StoB two characters at a time as hex, so "7b20" gives 7B 20. An odd final
		/// character is dropped, and non-hex text makes ParseInt throw.
		/// </summary>
		public byte[] byteCmd (string StoB) {
			int len = StoB.Length / 2;
			byte[] ByteCmd = new byte[len];
			for (int i = 0; i < len; i++) {
				string strTemp = StoB.Substring(2 * i, 2);
				ByteCmd[i] = (byte)Java.Lang.Integer.ParseInt(strTemp, 16);
			}
			return ByteCmd;
		}

		protected void delay(int milliSecond) {
			try {
				System.Threading.Thread.Sleep(milliSecond);
			} 
			catch (Exception e) {
				FSUtil.FSLog ("mticmd delay", "error: " + e.ToString ());
			}
		}
	}
}

/*
 * Wraps a native device library through P/Invoke: static externs start scanning, register
 * callbacks, send opcoded commands and push firmware, while each instance holds one device's
 * handles and IDs and caches values decoded from command replies. Getters go through
 * SendCommandGet or SendCommandSet, which check the connection, call BixHidWin_sendCommand with
 * fixed-size buffers and, for reads, pass the reply to SetResponseData, which fills the fields the
 * plain getters return. A firmware update runs through TransferFirmware, which stores the manager
 * objects, polls the device's active update session and only then starts the native transfer.
 * BCDNotificationCallback later feeds progress and failures into those managers.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace TelriZo
{
    public class BixHidWin
    {
        #region "Constants"

        private const Byte BIX_BCD_DBG_LVL_OFF = 0; /**< Logging level: OFF */
        private const Byte BIX_BCD_DBG_LVL_ERROR = 1; /**< Loggin level: ERROR */
        private const Byte BIX_BCD_DBG_LVL_WARNING = 2; /**< Logging level: WARNING */
        private const Byte BIX_BCD_DBG_LVL_INFO = 3; /**< Logging level: INFO */
        private const Byte BIX_BCD_DBG_LVL_DEBUG = 4; /**< Logging level: DEBUG */
        private const Byte BIX_SUCCESS = 0;
        private const ushort BCD_CMD_GET_PRODUCT_ID = 0x0000;
        private const ushort BCD_CMD_GET_FIRMWARE_VERSION = 0x0002;
        private const ushort BCD_CMD_SET_NOTIF_MASK = 0x0004;
        private const ushort BCD_CMD_GET_SERIAL_NUM = 0x000A;
        private const ushort BCD_CMD_GET_HARDWARE_VERSION = 0x000C;
        private const ushort BCD_CMD_GET_COLOR_ID = 0x0018;
        private const ushort BCD_CMD_GET_BT_STATE = 0x0104;
        private const ushort BCD_CMD_SET_NAME = 0x010A; // set BT device name
        private const ushort BCD_CMD_GET_NAME = 0x010C; // get BT device name
        private const ushort BCD_CMD_LOOPBACK = 0x0140; // loop back data
        private const ushort BCD_CMD_GET_BATTERY = 0x014A;
        private const ushort BCD_CMD_GET_BOOTMODE = 0x0152;
        private const ushort BCD_CMD_GET_ACTIVE_UPDATE_SESSION = 0x0188;
        /// <summary>
        /// Together with the poll rate below, this caps the wait in TransferFirmware at 10 sleeps
        /// of 500 ms, about 5 seconds, before it gives up.
        /// </summary>
        private const int ACTIVE_UPDATE_SESSION_MAX_RETRIES = 10;
        private const int ACTIVE_UPDATE_SESSION_POLL_RATE_MS = 500;

        /// <summary>
        /// Sizes the reply buffer in SendCommandSet; SendCommandGet uses a separate 256-byte buffer
        /// instead.
        /// </summary>
        private const UInt32 BCD_PACKET_MAX_DATA_SIZE = 250;
        
        #endregion

        #region "Enumerations"

        /// <summary>
        /// Values start at 0 and rise by one in declaration order, so whatever int the native side
        /// passes for the notification type must follow that order.
        /// </summary>
        public enum notification_e
        {
            /* Called with 'value' argument as the progress percentage (0-100) */
            NOTIF_FW_UPDATE_PROGRESS = 0, /**< 'value' = percentage of update completed */

            /* Called with 'value' argument as a BCD status code */
            NOTIF_FW_UPDATE_NOTIFICATION,
            NOTIF_BCD_RESET
        };

        /// <summary>
        /// Members take 0 to 3 in order, matching the byte values listed above
        /// GetActiveUpdateSession, which is why TransferFirmware can cast them to byte and compare
        /// them with the device's reply.
        /// </summary>
        public enum BCD_FWUP_TRANSPORT_e
        {
            BCD_FWUP_TRANSPORT_UNKNOWN,
            BCD_FWUP_TRANSPORT_IAP,
            BCD_FWUP_TRANSPORT_SPP,
            BCD_FWUP_TRANSPORT_USB
        };

        public delegate void bhw_logging_callback(string message);
        public delegate void callBackPostNotification(notification_e notif, int value);
        public delegate void callBackPostTextOutput(IntPtr dataptr, uint len);

        /// <summary>
        /// The native side only receives a function pointer, so these static fields keep the
        /// delegates reachable; once a delegate is collected, a later native call through its
        /// pointer would be invalid.
        /// </summary>
        public static callBackPostTextOutput _cbTextOutput;
        public static callBackPostNotification _cbNotification;
        public static bhw_logging_callback BhwLoggingCallback;

		#endregion
		
		#region "Static References to IOS Backend"

		// void  BixHidWin_scanningStart();
        [DllImport("BixHidWin.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BixHidWin_scanningStart();

        // void  BixHidWin_scanningStop();
        [DllImport("BixHidWin.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BixHidWin_scanningStop();

        // void  BixHidWin_setUiPostTextOutput(callBackPostTextOutput);
        [DllImport("BixHidWin.dll",
                CallingConvention = CallingConvention.Cdecl)]
        public static extern void BixHidWin_setUiPostTextOutput([MarshalAs(UnmanagedType.FunctionPtr)] callBackPostTextOutput cb);

        // void  BixHidWin_setUiPostNotification(callBackPostNotification);
        [DllImport("BixHidWin.dll",
                CallingConvention = CallingConvention.Cdecl)]
        public static extern void BixHidWin_setUiPostNotification([MarshalAs(UnmanagedType.FunctionPtr)] callBackPostNotification cb);

        // bool BixHidWin_isConnected();
        [DllImport("BixHidWin.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool BixHidWin_isConnected();

        /// <summary>
        /// Without a MarshalAs attribute, a P/Invoke bool or Boolean is marshalled as a 4-byte
        /// Win32 BOOL, here and in the other externs that take or return bool.
        /// </summary>
        [DllImport("BixHidWin.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BixHidWin_enableDeviceLogging(Boolean b);

        // void BixHidWin_setTimerDebugLevel(int lev);
        [DllImport("BixHidWin.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BixHidWin_setTimerDebugLevel(int lev);

        // void BixHidWin_setBixLogLevel(byte lev);
        [DllImport("BixHidWin.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BixHidWin_setBixLogLevel(byte lev);

        // void BixHidWin_setBCDClientLogLevel(byte lev);
        [DllImport("BixHidWin.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BixHidWin_setBCDClientLogLevel(byte lev);

        /// <summary>
        /// The path is marshalled as an ANSI null-terminated string, so characters outside the
        /// current code page do not reach the native side intact.
        /// </summary>
        [DllImport("BixHidWin.dll",
                CallingConvention = CallingConvention.Cdecl)]
        public static extern Boolean BixHidWin_transferFirmware([MarshalAs(UnmanagedType.LPStr)] string fwPath);

        /// <summary>
        /// responseLength is a byte passed by reference, so the native side can report at most 255
        /// bytes; callers must supply a responseData array at least that large for any opcode that
        /// could fill it.
        /// </summary>
        [DllImport("BixHidWin.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool BixHidWin_sendCommand(ushort opcode, byte[] inputData, ushort length, ref byte responseStatus,
                byte[] responseData, ref byte responseLength);

        [DllImport("BixHidWin.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BixHidWin_addDevice(IntPtr deviceHandle, IntPtr pBCDevMgrContext);

        [DllImport("BixHidWin.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BixHidWin_removeDevice(IntPtr deviceHandle);

        [DllImport("BixHidWin.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BixHidWin_setLoggingCallback(bhw_logging_callback callback);

        [DllImport("BixHidWin.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BixHidWin_firmwareTransferTerminatedEarly();
		#endregion
		
		#region "Constructors"
		
		/// <summary>
		/// vid and pid are parsed as bare hex digits, so "1A2B" gives 6699; AllowHexSpecifier does
		/// not accept a "0x" prefix, and any string that fails to parse leaves the ID at 0 without
		/// raising an error.
		/// </summary>
		public BixHidWin(IntPtr bcDeviceHandle, IntPtr contextPtr, string vid, string pid, Object userContext = null)
        {
            _deviceHandle = bcDeviceHandle;
            _contextPtr = contextPtr;
            // The TryParse result is ignored, so the out parameter's 0 on failure is what gets
            // stored.
            UInt16.TryParse(vid, System.Globalization.NumberStyles.AllowHexSpecifier, null, out this._vendorID);
            UInt16.TryParse(pid, System.Globalization.NumberStyles.AllowHexSpecifier, null, out this._productID);
            this._userContext = userContext;
        }
		#endregion
		#region "Data & IVars"

        /* Connection Info */
        private UInt16 _vendorID;
        private UInt16 _productID;
        private IntPtr _deviceHandle;
        private IntPtr _contextPtr;

        private Object _userContext;

        /* Response Data */
        private string deviceName;
        private string serialNumber;
        private string firmwareVersion;
        private byte verMajor;
        private byte verMinor;
        private ushort verBuild;
        private byte colorID;
        private byte stateBT;

        private byte activeUpdate;

        private byte batteryLevel;
        private bool batteryIsCharging;


        public DeviceAvailabilityManager devAvailManager;
		public DFUManager dfuManager;
        public DownloadManager dlManager;

        #endregion
		
		#region "Class methods"
		
		/// <summary>
		/// Sets the logging callback.
		/// </summary>
		/// <param name="loggingCb">Logging cb.</param>
		public static void SetLoggingCallback(bhw_logging_callback loggingCb)
        {
            // Wrapping loggingCb.Invoke creates a new delegate, and that delegate is the one
            // stored and passed to native code, so the static field is what keeps it alive.
            BhwLoggingCallback = loggingCb.Invoke;
            BixHidWin_setLoggingCallback(BhwLoggingCallback);
        }
		
		/// <summary>
		/// Sets the notification callback.
		/// </summary>
		/// <param name="notifyCb">Notify cb.</param>
		public static void SetNotificationCallback(callBackPostNotification notifyCb)
        {
            _cbNotification = notifyCb.Invoke;
            BixHidWin_setUiPostNotification(_cbNotification);
        }
		
		/// <summary>
		/// Sets the response data.
		/// </summary>
		/// <param name="opcode">Opcode.</param>
		/// <param name="responseData">Response data.</param>
		/// <param name="responseLength">Response length.</param>
		private void SetResponseData(ushort opcode, byte[] responseData, byte responseLength)
        {
            // A zero-length reply leaves every cached field untouched, so a getter called
            // afterwards returns whatever was stored before, or the reset values when the caller
            // cleared them first.
            if ( responseLength == 0 )
            {
                Logger.LogError("*** Zero-length data received for response data! ***");
                return;
            }
            // Product ID and hardware version replies are accepted but not stored; opcodes without
            // a case fall to default and are ignored the same way.
            switch  (opcode) 
            {
                case BCD_CMD_GET_PRODUCT_ID:
                    break;

                case BCD_CMD_GET_FIRMWARE_VERSION:
                    // The reply is read as major, minor and a two-byte build in machine byte
                    // order; bytes {1, 4, 16, 0} on a little-endian machine give "1.4.16".
                    this.verMajor = responseData[0];
                    this.verMinor = responseData[1];
                    this.verBuild = BitConverter.ToUInt16(responseData, 2);
                    var versionString = new StringBuilder();
                    versionString.Append(verMajor).Append(".");
                    versionString.Append(verMinor).Append(".");
                    versionString.Append(verBuild);
                    this.firmwareVersion = versionString.ToString();
                    break;

                case BCD_CMD_GET_SERIAL_NUM:
                    // The whole reported length is decoded, so any trailing zero byte stays in the
                    // string, unlike the name case below.
                    this.serialNumber = System.Text.Encoding.UTF8.GetString(responseData, 0, responseLength);
                    break;

                case BCD_CMD_GET_HARDWARE_VERSION:
                    break;

                case BCD_CMD_GET_COLOR_ID:
                    this.colorID = responseData[0];
                    break;

                case BCD_CMD_GET_BT_STATE:
                    this.stateBT = responseData[0];
                    break;

                case BCD_CMD_GET_NAME:
                    // Only one trailing zero is dropped: a 6-byte reply holding five characters
                    // and a terminator decodes as 5 bytes.
                    if (responseData[responseLength - 1] == 0)
                    {
                        responseLength--;
                        // remove null terminator
                    }
                    this.deviceName = System.Text.Encoding.UTF8.GetString(responseData, 0, responseLength);
                    break;

                case BCD_CMD_GET_BATTERY:
                    byte rawData = responseData[0];
                    // bit0-6 level
                    // bit7 charging state chargingStateBitmask 10000000
                    this.batteryIsCharging = (rawData & 128) == 128;
                    // Example: raw 0xD5 (213) has bit 7 set, so charging is true, and 213 & 127
                    // gives a level of 85.
                    this.batteryLevel = (byte)(rawData & 127);
                    break;

                case BCD_CMD_GET_ACTIVE_UPDATE_SESSION:
                    this.activeUpdate = responseData[0];
                    break;

                default:
                    break;
            }

        }

		/// <summary>
		/// Sends the command get.
		/// </summary>
		/// <returns><c>true</c>, if command get was sent, <c>false</c> otherwise.</returns>
		/// <param name="opcode">Opcode.</param>
		private bool SendCommandGet(ushort opcode)
        {
            Boolean success = false;
            // When no device is connected, the method returns false before any buffer is built, so
            // no cached field changes.
            if (!BixHidWin_isConnected())
            {
                return success;
            }

            // Only the serial-number and firmware-version opcodes send a one-byte parameter; every
            // other opcode goes out with length 0 and the zeroed buffer is not used.
            byte[] inputData = new byte[16];
            ushort length = 0;
            byte responseStatus = 0;
            // 256 bytes covers any length that fits in the byte responseLength, up to 255.
            byte[] responseData = new byte[256];
            byte responseLength = 0;

            switch (opcode)
            {
                case BCD_CMD_GET_SERIAL_NUM:
                    inputData[0] = 0x01;
                    length = 0x1;
                    // get serial number
                    break;

                case BCD_CMD_GET_FIRMWARE_VERSION:
                    inputData[0] = 0x02;
                    length = 0x1;
                    // get FW version
                    break;
            }

            bool result = BixHidWin_sendCommand(opcode, inputData, length, ref responseStatus, responseData, ref responseLength);

            if (result == true)
            {
                success = (responseStatus == BIX_SUCCESS);
                // The reply is decoded whenever the native call returns true, even when the status
                // is not success, so fields can change while the method still returns false.
                SetResponseData(opcode, responseData, responseLength);
            }
            else
            {
                success = false;
            }

            return success;

        }
		
		/// <summary>
		/// Sends the command set.
		/// </summary>
		/// <returns><c>true</c>, if command set was sent, <c>false</c> otherwise.</returns>
		/// <param name="opcode">Opcode.</param>
		/// <param name="input">Input.</param>
		private bool SendCommandSet(ushort opcode, string input)
        {
            Boolean success = false;
            if (!BixHidWin_isConnected())
            {
                return success;
            }

            byte[] inputData = System.Text.Encoding.UTF8.GetBytes(input);
            // The length is the UTF-8 byte count, not the character count, so a name with
            // multi-byte characters sends more bytes than it has letters.
            ushort length = (ushort)(System.Text.Encoding.UTF8.GetByteCount(input));
            byte responseStatus = 0;
            byte[] responseData = new byte[BCD_PACKET_MAX_DATA_SIZE];
            byte responseLength = 0;

            bool result = BixHidWin_sendCommand(opcode, inputData, length, ref responseStatus, responseData, ref responseLength);

            success = false;

            if (result == true)
            {
                success = (responseStatus == BIX_SUCCESS);
                if (success)
                {
                    // Only the set-name opcode can return true; any other opcode reports false
                    // even when the device answers with a success status.
                    if (opcode == BCD_CMD_SET_NAME)
                    {
                        // The cached name becomes the caller's string as sent, without reading the
                        // name back from the device.
                        this.deviceName = input;
                    }
                    else
                    {
                        success = false;
                    }
                }
            }
            return success;

        }
		
		/// <summary>
		/// Gets the product I.
		/// </summary>
		public void GetProductID()
        {
            // The result is discarded and SetResponseData keeps nothing for this opcode, so the
            // call reaches the device but leaves no value to read.
            SendCommandGet(BCD_CMD_GET_PRODUCT_ID);
        }

		/// <summary>
		/// Gets the hardware version.
		/// </summary>
		public void GetHardwareVersion()
        {
            SendCommandGet(BCD_CMD_GET_HARDWARE_VERSION);
        }

		/// <summary>
		/// Gets the firmware version data.
		/// </summary>
		/// <returns><c>true</c>, if firmware version data was gotten, <c>false</c> otherwise.</returns>
		public Boolean GetFirmwareVersionData()
        {
            //reset
            firmwareVersion = null;
            // Resetting first means a failed or empty reply leaves the getters returning null and
            // zeros instead of an earlier version.
            verMajor = 0;
            verMinor = 0;
            verBuild = 0;

            return SendCommandGet(BCD_CMD_GET_FIRMWARE_VERSION);
        }

		/// <summary>
		/// Gets the firmware version string.
		/// </summary>
		/// <returns>The firmware version string.</returns>
		public string GetFirmwareVersionString()
        {
            return this.firmwareVersion;
        }

		/// <summary>
		/// Gets the version major.
		/// </summary>
		/// <returns>The version major.</returns>
		public Byte GetVersionMajor()
        {
            // These getters return only what the last GetFirmwareVersionData call stored and send
            // nothing to the device themselves.
            return this.verMajor;
        }

        public Byte GetVersionMinor()
        {
            return this.verMinor;
        }

        public UInt16 GetVersionBuild()
        {
            return this.verBuild;
        }

        public Boolean GetBatteryData()
        {
            // Same reset pattern as the firmware version: after a failed call, GetBatteryLevel
            // gives 0 and IsBatteryCharging gives false.
            this.batteryLevel = 0;
            this.batteryIsCharging = false;

            return SendCommandGet(BCD_CMD_GET_BATTERY);
        }

        public Byte GetBatteryLevel()
        {
            return this.batteryLevel;
        }

        public Boolean IsBatteryCharging()
        {
            return this.batteryIsCharging;
        }

        public Byte GetColorID()
        {
            // Failure returns 0, which callers cannot tell apart from a device that reports a
            // color ID of 0.
            if (SendCommandGet(BCD_CMD_GET_COLOR_ID))
            {
                return this.colorID;
            }
            else
            {
                return Convert.ToByte(0);
            }
        }

        public string GetSerialNumber()
        {
            // Returns null on failure; on success it returns the field, which keeps its earlier
            // value if the reply was empty.
            if (!SendCommandGet(BCD_CMD_GET_SERIAL_NUM))
            {
                return null;
            }
            return this.serialNumber;
        }

        public string GetDeviceName()
        {
            if (!SendCommandGet(BCD_CMD_GET_NAME))
            {
                return null;
            }
            return this.deviceName;
        }

        public Byte GetBTState()
        {
            if (SendCommandGet(BCD_CMD_GET_BT_STATE))
            {
                return this.stateBT;
            }
            else
            {
                return Convert.ToByte(0);
            }
        }

        //Enumeration of FW transports and their corresponding byte values
        //0x00 Unknown
        //0x01 IAP
        //0x02 SPP
        //0x03 USB HID
        public Byte GetActiveUpdateSession()
        {
            // A failed query also returns 0, the same value as the unknown transport, and
            // TransferFirmware's poll treats 0 as a go-ahead.
            if(!SendCommandGet(BCD_CMD_GET_ACTIVE_UPDATE_SESSION))
            {
                return Convert.ToByte(0);
            }
            return this.activeUpdate;
        }

        public bool SetDeviceName(string newName)
        {
            if (!SendCommandSet(BCD_CMD_SET_NAME, newName))
            {
                return false;
            }
            return true;
        }

        public Boolean TransferFirmware(DeviceAvailabilityManager devAvailMgr, string fwDir)
        {

            Boolean success = false;
            // Within this class the three manager fields are assigned only here, so
            // BCDNotificationCallback relies on this method having run first to find dfuManager
            // and dlManager set.
            devAvailManager = devAvailMgr;
            dfuManager = devAvailMgr.GetDfuManager();
            dlManager = devAvailMgr.GetDownloadManager();


            // Values 0 and 3 end the poll with success. Values 1 and 2 (an update over another
            // transport) end it with failure, so no second transfer starts. Only values above 3
            // keep polling.
            for (var i = 0; i < ACTIVE_UPDATE_SESSION_MAX_RETRIES; i++)
            {
                Byte activeSession = this.GetActiveUpdateSession();
                if (activeSession == (byte)BCD_FWUP_TRANSPORT_e.BCD_FWUP_TRANSPORT_IAP || activeSession == (byte)BCD_FWUP_TRANSPORT_e.BCD_FWUP_TRANSPORT_SPP)
                {
                    Logger.LogError(string.Format("*** Transfer in progress over another transport {0} ***", activeSession));
                    success = false;
                    break;
                }
                else if (activeSession == (byte)BCD_FWUP_TRANSPORT_e.BCD_FWUP_TRANSPORT_UNKNOWN || activeSession == (byte)BCD_FWUP_TRANSPORT_e.BCD_FWUP_TRANSPORT_USB)
                {
                    Logger.LogInfo(string.Format("*** Good active session value {0} ***", activeSession));
                    success = true;
                    break;
                }
                else
                {
                    // Sleeping happens only after an unrecognised value; if all 10 tries return
                    // values above 3, success is still false when the loop ends.
                    Thread.Sleep(ACTIVE_UPDATE_SESSION_POLL_RATE_MS);
                }
            }

            if (success == false)
            {
                Logger.LogError(string.Format("*** failure in starting FW update ***"));
                return success;
            }

            // From here the result is whatever the native transfer returns; its progress and
            // errors arrive later through the notification callback.
            return BixHidWin_transferFirmware(fwDir);
        }

        /// <summary>
        /// Extracts the archive into a sibling folder named by appending ".dir", so "fw.zip"
        /// becomes "fw.zip.dir", and returns the first subfolder found there. Files at the folder's
        /// top level are ignored. Null is returned when extraction throws (for example a missing
        /// archive, or a file that already exists in the target folder) or when no subfolder
        /// exists. Directory.GetDirectories does not promise any order, so with several subfolders
        /// the one returned is not fixed.
        /// </summary>
        public static string UnzipFwPathforBCD(string fwPath)
        {
            // Create our temporary directory
            string extractPath = fwPath + ".dir";

            // Try to do stuff
            try
            {
                // Extract our zip to our directory
                ZipFile.ExtractToDirectory(fwPath, extractPath);
            }
            // Whoops! Couldn't extract our zip!
            catch (Exception e)
            {
                // We want to print the exception message
                Logger.LogError(e.Message);

                // and exit
                return null;
            }

            // Get the sub-directories from our extraction directory
            string[] dirs = Directory.GetDirectories(extractPath);

            // If we have anything
            if (dirs.Length > 0 && dirs[0] != null)
            {
                // Return the first one
                return dirs[0];
            }

            // If not, bail
            return null;
        }

        public void BCDNotificationCallback(notification_e notif, int value)
        {

            Logger.LogInfo(string.Format("BCDNotificationCallback notification type={0}", notif));

            // For progress notifications, value is passed straight through as the update
            // percentage, 0 to 100.
            if (notif == notification_e.NOTIF_FW_UPDATE_PROGRESS)
            {
                dfuManager.Percentage = value;
            }
            else if (notif == notification_e.NOTIF_FW_UPDATE_NOTIFICATION)
            {
                // Any update error is logged and both managers are moved to their failure values:
                // DFUManager's failure constant and -1 for the download manager.
                Logger.LogDebug(string.Format("error {0} caught by Updater during firmware update", value));
                dfuManager.Percentage = DFUManager.DFU_FAILURE_PERCENTAGE;
                dlManager.Percentage = -1;
            }
            else if (notif == notification_e.NOTIF_BCD_RESET)
            {
                // Reset values 1 and 2 end an in-progress flash early; 0 is only logged, and any
                // other value is ignored.
                switch (value)
                {
                    case 0:
                        Logger.LogDebug("Remote Reset detected");
                        break;
                    case 1:
                        // Terminate firmware transfer if we are currently updating
                        Logger.LogDebug("ACK timeout detected");
                        // The native transfer is stopped only while the DFU manager reports that
                        // flashing is under way, so a timeout outside an update only produces the
                        // log line.
                        if (dfuManager.IsFlashingBCD)
                        {
                            Logger.LogDebug("terminating firmware update");
                            BixHidWin_firmwareTransferTerminatedEarly();
                        }
                        break;
                    case 2:
                        // Terminate firmware transfer if we are currently updating
                        Logger.LogDebug("Response timeout detected");
                        if (dfuManager.IsFlashingBCD)
                        {
                            Logger.LogDebug("terminating firmware update");
                            BixHidWin_firmwareTransferTerminatedEarly();
                        }
                        break;
                    default:
                        break;
                }

            }
        }
        #endregion

    }
}

/*
 * Links managed code to one device over the native libraries: a static device manager tracks the
 * handles reported by beats.dll, and each PelneZa instance drives one device through the BTP
 * engine in libBtp.dll over HID reports. To send, BTPSendCommand hands a command to the engine,
 * which calls ready_to_send with chunks that are packed into 64-byte reports. Incoming reports
 * reach read_file_completion_proxy, registered by OpenDevice, and go to btp_recv_chunk; the engine
 * then calls client_action, which passes the reply on through the thread pool to the callback
 * given to Connect. Start must precede InitBTP, and InitBTP must precede any send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Security;

namespace PelneZa {
    /// <summary>
    /// Command codes that the send methods below pass to BTPSendCommand.
    /// </summary>
    public class BTPCommand {
        public const ushort BTP_FEATURE_SET_DEV_NAME = 0x4a;
        public const ushort BTP_FEATURE_GET_DEV_NAME = 0x42;
        public const ushort BTP_FEATURE_GET_BATTERY = 0x16;
        public const ushort BTP_FEATURE_START_HANDSHAKE = 0x08;
        public const ushort BTP_FEATURE_ENDOF_HANDSHAKE = 0x20;
        public const ushort BTP_FEATURE_GET_DEV_COLOR = 0x96;
        public const ushort BTP_FEATURE_GET_PRODUCT_ID = 0xa6;
        public const ushort BTP_FEATURE_GET_FW_ID = 0x01a2;
        public const ushort BTP_FEATURE_GET_SERIAL_NUM = 0x86;
        public const ushort BTP_FEATURE_GET_BT_MAC = 0x56;
        public const ushort BTP_FEATURE_GET_FW_VERSION = 0xa2;
        public const ushort BTP_FEATURE_SET_VOLUME_AUD_OUT = 0x7a;
        public const ushort BTP_FEATURE_SET_FW_UPGRADE = 0x019a;
        public const ushort BTP_FEATURE_GET_PREP_DFU_STATE = 0x03d2;
        public const ushort BTP_FEATURE_SET_PREP_DFU_START = 0x03ea;
        public const ushort BTP_FEATURE_VERSION = 0x0382;
        public const ushort BTP_FEATURE_MSP_UPGRADABLE = 0x0336;
        public const ushort BTP_FEATURE_START_END_SESSION = 0x30;

    }

    /// <summary>
    /// One device session; the send methods return only the engine's send status, and replies
    /// arrive later through client_action.
    /// </summary>
    public class PelneZa {
        /// <summary>
        /// Result codes for receiving data; not used.
        /// </summary>
        private enum ReceiveDataResult {
            NoData = -1,
            Failed = 0,
            Succeeded = 1,
            MorePayload = 2
        };

        // Each reply carries the code of the command it answers.
        public const ushort PP_CMD_GET_DEVICE_NAME = BTPCommand.BTP_FEATURE_GET_DEV_NAME;
        public const ushort PP_CMD_SET_DEVICE_NAME = BTPCommand.BTP_FEATURE_SET_DEV_NAME;
        public const ushort PP_CMD_GET_DEVICE_COLOR = BTPCommand.BTP_FEATURE_GET_DEV_COLOR;
        public const ushort PP_CMD_GET_SERIAL_NO = BTPCommand.BTP_FEATURE_GET_SERIAL_NUM;
        public const ushort PP_CMD_GET_FIRMWARE_ID = BTPCommand.BTP_FEATURE_GET_FW_ID;
        public const ushort PP_CMD_GET_SW_VERSION = BTPCommand.BTP_FEATURE_VERSION;
        public const ushort PP_CMD_GET_APPLICATION_FW_VER = BTPCommand.BTP_FEATURE_GET_FW_VERSION;
        public const ushort PP_CMD_GET_MAC_ADDRESS = BTPCommand.BTP_FEATURE_GET_BT_MAC;
        public const ushort PP_CMD_GET_MSPUPGARDSTATE = BTPCommand.BTP_FEATURE_MSP_UPGRADABLE;
        public const ushort PP_CMD_PUT_MSPINDFU = BTPCommand.BTP_FEATURE_SET_FW_UPGRADE;
        public const ushort PP_CMD_GRACEFUL_DFU_READY = BTPCommand.BTP_FEATURE_SET_PREP_DFU_START;
        public const ushort PP_CMD_GRACEFUL_DFU_STATE = BTPCommand.BTP_FEATURE_GET_PREP_DFU_STATE;
        public const ushort PP_CMD_DISC_USB_BT_CONN = BTPCommand.BTP_FEATURE_START_END_SESSION;

        /// <summary>
        /// libBtp.dll holds the BTP engine calls; beats.dll holds the device manager and HID calls.
        /// </summary>
        private const string btpLibFileName = "libBtp.dll";
        private const string dllFileName = "beats.dll";
        private const byte interfaceIndex = 1;
        /// <summary>
        /// Static, so all instances share it; every access locks on the list itself.
        /// </summary>
        private static List<IntPtr> detectedDevices = new List<IntPtr>();
        /// <summary>
        /// Size of each outgoing report buffer built in ready_to_send.
        /// </summary>
        private const int PACKET_LENGTH = 64;
        /// <summary>
        /// Parsed from hex strings in the constructor, and left at 0 when parsing fails.
        /// </summary>
        private ushort vendorID;
        private ushort productID;
        /// <summary>
        /// Set by Connect; client_action calls it inside a try, so a reply that comes before
        /// Connect ends up as a logged exception message.
        /// </summary>
        private Action<byte[], int, ushort, byte, byte, object> receiveDataCallback;
        /// <summary>
        /// Kept in fields so the delegates given to the engine stay reachable from this object.
        /// </summary>
        private pReadyToSend readyCallback;
        private pClientAction actionCallback;
        /// <summary>
        /// True from construction until Connect succeeds, and set again by DisconnectBTP; read
        /// through IsDisconnected.
        /// </summary>
        private bool disconnect;

        IntPtr deviceHandle;
        /// <summary>
        /// Engine context filled by btp_init_engine; every btp_ call uses it.
        /// </summary>
        IntPtr contextPtr;
        IntPtr deviceManagerContextPtr;
        /// <summary>
        /// Set by InitBTP or SetSession, and sent with every command and received chunk.
        /// </summary>
        byte sessionId;

        object userContext;

        private const int btpChunkSize = 20;
        /// <summary>
        /// Passed as btp_chunk_type to btp_send_command.
        /// </summary>
        private const int BTP_PACKET = 20;
        /// <summary>
        /// Written by ready_to_send for each report; Connect reads it right after the handshake
        /// send.
        /// </summary>
        private bool unsuccessfulPacketSend;
        private const int RETRY_COUNT = 3;
        /// <summary>
        /// Pause between the reports of one multi-chunk send.
        /// </summary>
        private const int SLEEP_BETWEEN_SENDS_MS = 200;
        #region properties
        public object UserContext {
            set {
                userContext = value;
            }
            get {
                return userContext;
            }
        }
        #endregion properties
        /// <summary>
        /// AllowHexSpecifier accepts bare digits such as "1A2B" but not a "0x" prefix, so "0x1A2B"
        /// leaves the ID at 0.
        /// </summary>
        public PelneZa(IntPtr bcDeviceHandle, IntPtr deviceManagerContext, string vid, string pid, object userContext = null) {
            deviceHandle = bcDeviceHandle;
            deviceManagerContextPtr = deviceManagerContext;
            UInt16.TryParse(pid, System.Globalization.NumberStyles.AllowHexSpecifier, null, out productID);
            UInt16.TryParse(vid, System.Globalization.NumberStyles.AllowHexSpecifier, null, out vendorID);
            disconnect = true;
            this.userContext = userContext;
        }

        /// <summary>
        /// Static fields keep the delegates given to native code reachable; a second
        /// InitDeviceManager replaces detectionCb.
        /// </summary>
        static DeviceDetectionCb deviceDetectionCb;
        static connection_callback connectionCallback;
        /// <summary>
        /// Installs the silent default logger first, so Logging.LoggingCallback is never null
        /// afterwards. Returns the context written by bc_device_mgr_init, not the native int
        /// result.
        /// </summary>
        public static IntPtr InitDeviceManager(uint vendor_id, DeviceDetectionCb detectionCb) {
            if (Logging.LoggingCallback == null) {
                Logging.LoggingCallback = Logging.DefaultLoggingCallback;
            }

            deviceDetectionCb = detectionCb;
            connectionCallback = OnConnection;
            IntPtr ctx = IntPtr.Zero;

            bc_device_mgr_init(ref ctx, vendor_id, connectionCallback, IntPtr.Zero);
            return ctx;
        }

        public static void SetLoggingCallback(LoggingCallback loggingCb) {
            // Storing the converted delegate in the static field also keeps it reachable while
            // native code holds it.
            Logging.LoggingCallback = loggingCb.Invoke;
            Logging.bc_set_logging_func(Logging.LoggingCallback);
        }

        /// <summary>
        /// Native connection callback: event 0 adds the handle to the list, event 1 removes it, and
        /// any other value only notifies. The list is locked, as in DeviceCount and GetDevice.
        /// </summary>
        public static void OnConnection(IntPtr context, IntPtr device_handle, int connection_event, IntPtr callback_context) {
            lock (detectedDevices) {
                if (connection_event == 0) {
                    detectedDevices.Add(device_handle);
                }
                else if (connection_event == 1) {
                    detectedDevices.Remove(device_handle);
                }
            }
            BCDeviceData deviceData = new BCDeviceData();
            GetDeviceDescription(device_handle, ref deviceData);

            if (deviceDetectionCb != null) {
                // Called after the lock is released, so a slow handler doesn't hold up other
                // threads that read the list.
                deviceDetectionCb(context, device_handle, connection_event);
            }
        }

        public static int DeviceCount {
            get {
                lock (detectedDevices) {
                    return detectedDevices.Count;
                }
            }
        }

        /// <summary>
        /// An index out of range, negative included, gives IntPtr.Zero instead of throwing.
        /// </summary>
        public static IntPtr GetDevice(int index) {
            try {
                lock (detectedDevices) {
                    return detectedDevices[index];
                }
            }
            catch (ArgumentOutOfRangeException) {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Copies the list under the lock, so the native description calls run outside it. The
        /// first handle whose ProductId matches wins, and IntPtr.Zero means none matched.
        /// </summary>
        public static IntPtr GetDevice(uint productId) {
            IntPtr[] handles;
            lock (detectedDevices) {
                handles = detectedDevices.ToArray();
            }
            foreach (var Handle in handles) {
                BCDeviceData deviceData = new BCDeviceData();
                GetDeviceDescription(Handle, ref deviceData);

                if (productId == deviceData.ProductId) {
                    return Handle;
                }
            }
            return IntPtr.Zero;
        }

        [HandleProcessCorruptedStateExceptions]
        public static int GetDeviceDescription(IntPtr bcDeviceHandle, ref BCDeviceData deviceData) {
            int ret = -1;
            IntPtr desc = IntPtr.Zero;
            try {
                desc = Marshal.AllocHGlobal(Marshal.SizeOf(deviceData));
                ret = bc_device_get_desc(bcDeviceHandle, desc);
                if (ret == 0) {
                    deviceData = (BCDeviceData)Marshal.PtrToStructure(desc, typeof(BCDeviceData));
                }
            }
            catch (AccessViolationException aex) {
                Logging.ReportAccessViolationException(aex, "GetDeviceDescription");
            }
            catch {

            }
            finally {
                if (desc != IntPtr.Zero) {
                    Marshal.FreeHGlobal(desc);
                }
            }

            return ret;
        }

        public IntPtr DeviceHandle {
            get {
                return deviceHandle;
            }

        }

        [HandleProcessCorruptedStateExceptions]
        public int OpenDevice(pHIDCallback cb) {
            int ret = -1;
            try {
                GCHandle callbackHandle = GCHandle.Alloc(cb);
                ret = bc_device_hid_open(deviceHandle, cb, IntPtr.Zero);
            }
            catch (AccessViolationException aex) {
                Logging.ReportAccessViolationException(aex, "OpenDevice");
            }
            catch {

            }

            return ret;
        }

        [HandleProcessCorruptedStateExceptions]
        public void CloseDevice() {
            try {
                bc_device_hid_close(deviceHandle);
            }
            catch (AccessViolationException aex) {
                Logging.ReportAccessViolationException(aex, "CloseDevice");
            }
            catch {

            }
        }

        [DllImport(btpLibFileName, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        static extern byte btp_create_session(IntPtr contextPointer, byte sessionID);

        /// <summary>
        /// The managed name btp_init_engine maps to the native entry point btp_init_engine_ex.
        /// </summary>
        [DllImport(btpLibFileName, EntryPoint = "btp_init_engine_ex", CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        static extern byte btp_init_engine(ref IntPtr contextPtr, pReadyToSend readyToSend, pClientAction clientAction, byte isServer, IntPtr threadSafety);

        [DllImport(btpLibFileName, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        static extern byte btp_recv_chunk(IntPtr contextPtr, byte[] btp_chunk, uint btp_chunk_len, byte sessionID);

        [DllImport(btpLibFileName, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        static extern byte btp_send_command(IntPtr contextPtr, ushort btp_command, byte[] btp_data, uint btp_data_len, uint btp_chunk_type, byte sessionID);

        [DllImport(btpLibFileName, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        static extern byte btp_terminate_engine(IntPtr contextPtr);

        [DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int bc_device_mgr_init(ref IntPtr context, uint vendor_id, connection_callback callback, IntPtr callback_context);

        [DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void bc_device_mgr_terminate(IntPtr context);

        [DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int bc_device_mgr_get_device_list(IntPtr context, out IntPtr /*BC_DEVICE_HANDLE *  */ devices, ref uint num_devices);

        [DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int bc_device_get_desc(IntPtr device_handle, IntPtr device_desc);

        /// <summary>
        /// SizeParamIndex = 6 tells the marshaller that ouput_len, the seventh parameter, gives the
        /// length of ouput_data.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void pClientAction(ushort btp_command, byte isAck, byte errorCode, IntPtr input_data, uint input_len, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] byte[] ouput_data, uint ouput_len, IntPtr thread_safety);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void pReadyToSend(IntPtr btp_chunk_array, int chunk_size, int last_chunk_size, ulong number_of_chunks, byte btp_session_id);

        [DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int bc_device_hid_open(IntPtr device_handle, pHIDCallback hid_in, IntPtr hid_in_context);

        [DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void bc_device_hid_close(IntPtr device_handle);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void pHIDCallback(IntPtr device_handle, IntPtr data, uint length, IntPtr context);

        [DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int bc_device_hid_send_report(IntPtr device_handle, [MarshalAs(UnmanagedType.LPArray)] byte[] data, uint length);

        [HandleProcessCorruptedStateExceptions]
        private static int SendReport(IntPtr bcDeviceHandle, byte[] data, uint length) {
            int ret = -1;
            try {
                ret = bc_device_hid_send_report(bcDeviceHandle, data, length);
            }
            catch (AccessViolationException aex) {
                Logging.ReportAccessViolationException(aex, "SendReport");
            }
            catch {

            }
            return ret;
        }

        [HandleProcessCorruptedStateExceptions]
        public byte BTPSendCommand(ushort btp_command, byte[] btp_data, uint length) {
            byte ret = 0;
            try {
                ret = btp_send_command(contextPtr, btp_command, btp_data, length, BTP_PACKET, sessionId);
            }
            catch (AccessViolationException aex) {
                Logging.ReportAccessViolationException(aex, "BTPSendCommand");
            }
            catch {

            }
            return ret;
        }

        public void StartPrepareGracefulDFU() {
            BTPSendCommand(BTPCommand.BTP_FEATURE_SET_PREP_DFU_START, null, 0);
        }
        public void GetGracefulDFUState() {
            BTPSendCommand(BTPCommand.BTP_FEATURE_GET_PREP_DFU_STATE, null, 0);
        }

        /// <summary>
        /// Returns only the send status; the version itself arrives later through client_action.
        /// </summary>
        public byte GetFWVersion() {
            return BTPSendCommand(BTPCommand.BTP_FEATURE_GET_FW_VERSION, null, 0);
        }

        /// <summary>
        /// Only stores the delegates; InitBTP is the step that registers them with the engine.
        /// </summary>
        public void Start(pReadyToSend ready, pClientAction client) {

            readyCallback = ready;
            actionCallback = client;
        }

        public void GetDeviceName() {
            Logging.LoggingCallback("Right before btp_send_command GetDeviceName()");
            BTPSendCommand(BTPCommand.BTP_FEATURE_GET_DEV_NAME, null, 0);
            Logging.LoggingCallback("Right after btp_send_command GetDeviceName()");
        }

        public void SetDeviceName(string name) {
            // The buffer is one byte longer than the UTF-8 length, so its last byte stays 0: "Ab"
            // becomes 'A', 'b', 0.
            byte[] da = new byte[(ushort)Encoding.UTF8.GetByteCount(name) + 1];
            new UTF8Encoding().GetBytes(name, 0, name.Length, da, 0);
            BTPSendCommand(BTPCommand.BTP_FEATURE_SET_DEV_NAME, da, (uint)da.Length);
        }

        public int PutMSP430InDFU() {
            byte[] da = new byte[1];
            da[0] = 1;
            return BTPSendCommand(BTPCommand.BTP_FEATURE_SET_FW_UPGRADE, da, 1);
        }

        /// <summary>
        /// The GCHandles keep both callbacks reachable while the engine holds them; the session ID
        /// is also passed as the threadSafety pointer. Returns true only when the engine returns 1.
        /// </summary>
        public bool InitBTP(byte sessionID = 0) {
            sessionId = sessionID;
            GCHandle readyHandle = GCHandle.Alloc(readyCallback);
            GCHandle actionHandle = GCHandle.Alloc(actionCallback);
            if (btp_init_engine(ref contextPtr, readyCallback, actionCallback, 0, (IntPtr)sessionID) != 1) {
                return false;
            }
            return true;
        }


        public bool Connect(Action<byte[], int, ushort, byte, byte, object> callback) {
            // Stored before the handshake is sent, so replies to it already reach the callback.
            receiveDataCallback = callback;

            Logging.LoggingCallback("Right before btp_send_command Connect()");
            // Fails if the engine doesn't return 1 or if ready_to_send flagged a failed report;
            // only success clears the disconnect flag.
            if (BTPSendCommand(BTPCommand.BTP_FEATURE_START_HANDSHAKE, null, 0) != 1 || unsuccessfulPacketSend) {
                return false;
            }
            disconnect = false;
            Logging.LoggingCallback("Right after btp_send_command Connect()");
            return true;
        }

        public byte DisconnectBTP() {
            // The flag is set before sending, so IsDisconnected turns true even when the send
            // fails.
            disconnect = true;
            Logging.LoggingCallback("Right before btp_send_command DisconnectBTP()");
            return BTPSendCommand(BTPCommand.BTP_FEATURE_START_END_SESSION, null, 0);
        }

        public byte TerminateBTP() {
            Logging.LoggingCallback("Right before btp_send_command TerminateBTP()");
            return btp_terminate_engine(contextPtr);
        }

        /// <summary>
        /// Terminates the engine that InitBTP made and the device manager given to the constructor.
        /// </summary>
        public byte Disconnect() {
            // Unlike TerminateBTP, this also shuts down the device manager context given to the
            // constructor.
            byte ret = btp_terminate_engine(contextPtr);
            bc_device_mgr_terminate(deviceManagerContextPtr);
            return ret;
        }

        public void ready_to_send(IntPtr btp_chunk_array, int chunk_size, int last_chunk_size, ulong number_of_chunks, byte btp_session_id) {
            // Total bytes across all chunks: 3 chunks of 20 with a last chunk of 7 give 2*20+7 =
            // 47.
            int actual_size = ((int)number_of_chunks - 1) * chunk_size + last_chunk_size;
            byte[] chunkArray = new byte[actual_size];
            Marshal.Copy(btp_chunk_array, chunkArray, 0, actual_size);

            int src_array_index = 0;
            int startPos = 0;
            byte[] packetArray = null;

            Logging.LoggingCallback("In ready_to_send, btp_chunk_array size is: " + chunk_size);
            for (ulong i = 0; i < number_of_chunks; i++) {
                startPos = src_array_index;

                var current_chunk_size = chunk_size;
                if (i == number_of_chunks - 1) {
                    current_chunk_size = last_chunk_size;
                }
                src_array_index += current_chunk_size;
                Logging.LoggingCallback("Handling packet " + BitConverter.ToString(chunkArray));
                // Report layout: byte 0 is 0, byte 1 holds the chunk length, the chunk follows
                // from byte 2, and the rest stays zero; 63 of the 64 bytes are sent.
                packetArray = Enumerable.Repeat<byte>(0, PACKET_LENGTH).ToArray();
                packetArray[0] = 0;
                packetArray[1] = (byte)current_chunk_size;
                Array.Copy(chunkArray, startPos, packetArray, 2, current_chunk_size);
                // Reset for each chunk; a failed report returns at once, leaves the flag true and
                // skips the remaining chunks.
                unsuccessfulPacketSend = false;

                if (SendReport(deviceHandle, packetArray, 63) != 0) {
                    unsuccessfulPacketSend = true;
                    Logging.LoggingCallback("Couldn't send the request to the device");
                    return;
                }
                // Pauses only between reports: 3 chunks give two 200 ms pauses.
                if (i != number_of_chunks - 1) {
                    Thread.Sleep(SLEEP_BETWEEN_SENDS_MS);
                }
            }
            Logging.LoggingCallback("Data Sent");
        }

        /// <summary>
        /// Runs F on a new thread and waits up to Timeout ms. On timeout, Completed is false, the
        /// thread is aborted and default(T) is returned.
        /// </summary>
        public static T RunWithTimeout<T>(Func<T> F, int Timeout, out bool Completed) {
            T result = default(T);
            Thread thread = new Thread(() => result = F());
            thread.Start();
            Completed = thread.Join(Timeout);
            if (!Completed)
                thread.Abort();
            return result;
        }

        public void SetVolume(int volume) {
            byte[] da = new byte[1];
            // The cast keeps only the low 8 bits: 300 becomes 44.
            da[0] = (byte)volume;
            BTPSendCommand(BTPCommand.BTP_FEATURE_SET_VOLUME_AUD_OUT, da, 1);
        }

        /// <summary>
        /// Unpacks one incoming report. A first byte of 0 drops the report, byte 2 gives the
        /// payload length, and the bytes from index 3 go to the engine. Example: a 64-byte report
        /// with byte 2 = 12 yields a 61-byte buffer, of which the engine is told 12 bytes count.
        /// </summary>
        public void read_file_completion_proxy(IntPtr device_handle, IntPtr data, uint length, IntPtr context) {
            int len = (int)length;
            if (len <= 0) {
                Logging.LoggingCallback("No data received");
                return;
            }
            byte[] recv_buff = Enumerable.Repeat<byte>(0, len).ToArray();
            Marshal.Copy(data, recv_buff, 0, len);
            Logging.LoggingCallback("Device response:");
            Logging.LoggingCallback(BitConverter.ToString(recv_buff));
            Logging.LoggingCallback("");

            // check if first byte is zero
            if (recv_buff[0] == 0) {
                Logging.LoggingCallback("First byte of payload is zero.  Will retry receiving data");
                return;
            }
            else {
                Logging.LoggingCallback("[ORBIT] This is normal packet.");
            }

            var payload_len = recv_buff[2];
            if (payload_len != 0) {
                Logging.LoggingCallback("Receiving chunks");
                byte[] new_buffer = new byte[recv_buff.Length - 3];
                Array.Copy(recv_buff, 3, new_buffer, 0, recv_buff.Length - 3);

                byte ret_val = recv_chunk(new_buffer, payload_len);
                Logging.LoggingCallback("[Orbit] Received chunk value [" + ret_val.ToString("X") + "]");
            }
            else {
                Logging.LoggingCallback("Did not receive any payload");
            }

            Logging.LoggingCallback("After original recv_chunk");
        }


        public byte GetBatteryLevel() {
            return BTPSendCommand(BTPCommand.BTP_FEATURE_GET_BATTERY, null, 0);
        }

        public byte GetBTMacAddress() {
            return BTPSendCommand(BTPCommand.BTP_FEATURE_GET_BT_MAC, null, 0);
        }

        public byte GetMSPUpgradable() {
            return BTPSendCommand(BTPCommand.BTP_FEATURE_MSP_UPGRADABLE, null, 0);
        }

        /// <summary>
        /// Passes the chunk to the engine with this instance's context and session.
        /// </summary>
        private byte recv_chunk(byte[] buff, uint len) {
            return btp_recv_chunk(contextPtr, buff, len, sessionId);
        }

        /// <summary>
        /// Called by the engine with a decoded reply. The input is copied before queuing, because
        /// the queued work runs after this callback has returned; it is then dispatched on the
        /// thread pool, so the engine doesn't wait for the handler. Handler exceptions are logged.
        /// </summary>
        public void client_action(ushort btp_command, byte isAck, byte errorCode, IntPtr input_data, uint input_len, byte[] ouput_data, uint ouput_len, IntPtr thread_safety) {
            byte[] input_copy;
            Logging.LoggingCallback("In client_action with Command: " + btp_command);
            if (input_len != 0) {
                input_copy = new byte[input_len];
                Marshal.Copy(input_data, input_copy, 0, (int)input_len);

            }
            else
                input_copy = null;

            ThreadPool.QueueUserWorkItem(new WaitCallback((object obj) => {
                try {
                    if (input_len != 0) {
                        receiveDataCallback(input_copy, (int)input_len, btp_command, isAck, errorCode, userContext);
                    }
                    else {
                        receiveDataCallback(null, (int)input_len, btp_command, isAck, errorCode, userContext);
                    }
                }
                catch (Exception ex) {
                    Logging.LoggingCallback(ex.Message);
                }
            }));
        }

        /// <summary>
        /// Later sends and received chunks use the new session; the result of btp_create_session is
        /// ignored.
        /// </summary>
        public void SetSession(byte session) {
            sessionId = session;
            btp_create_session(contextPtr, session);
        }

        public bool IsDisconnected { 
            get {
                return disconnect;
            }
        }

    }
}

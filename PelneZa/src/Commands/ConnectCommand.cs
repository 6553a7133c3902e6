/*
 * Runs the connect handshake and gathers colour, serial number, firmware id and software version
 * into one DeviceInfo as separate replies arrive. Execute starts the connection and returns a
 * pending task. ReceiveDataCallback fills the shared deviceInfo field from each reply until the
 * end-of-handshake reply completes the task with it.
 */
using System;
using System.Threading.Tasks;
using System.Text;
using System.Linq;
using System.Collections.Generic;

namespace PelneZa.Commands
{
    /// <summary>
    /// Collects device details from several replies and completes only when the
    /// BTP_FEATURE_ENDOF_HANDSHAKE reply arrives, so the replies before it fill in the returned
    /// DeviceInfo.
    /// </summary>
    internal class ConnectCommand : BaseCommand<DeviceInfo>
    {
        /// <summary>
        /// Handed unchanged to Device.Connect in Execute; this class never calls it itself.
        /// </summary>
        private Action<byte[], int, ushort, byte, byte, object> callback;
        public ConnectCommand(PelneZa device, Action<byte[], int, ushort, byte, byte, object> callback) : base(device) {
            this.callback = callback;
        }

        private TaskCompletionSource<DeviceInfo> taskCompletionSource = new TaskCompletionSource<DeviceInfo>();

        /// <summary>
        /// This is the exact object the task completes with, and any field whose reply never came
        /// stays null.
        /// </summary>
        private DeviceInfo deviceInfo = new DeviceInfo();

        public override bool ReceiveDataCallback(byte[] data, int len, ushort command, byte isAck, byte errorCode, object userContext)
        {
            bool messageHandled = false;

            switch (command) {
                case BTPCommand.BTP_FEATURE_ENDOF_HANDSHAKE: {
                        messageHandled = true;
                        // SetResult throws if called twice, so a second BTP_FEATURE_ENDOF_HANDSHAKE
                        // reply on the same instance raises an exception.
                        taskCompletionSource.SetResult(deviceInfo);
                        break;
                }

                case PelneZa.PP_CMD_GET_DEVICE_COLOR:  {
                        if (data != null) {
                            // Formats every byte of data, not just len bytes, as hyphenated hex;
                            // for example 0x1F 0xA0 give "1F-A0".
                            deviceInfo.Color = BitConverter.ToString(data);
                            messageHandled = true;
                        }
                        break;
                }

                case PelneZa.PP_CMD_GET_SERIAL_NO: {
                        // Copies exactly len bytes, so data must hold at least that many.
                        byte[] chars = new byte[len];
                        if (data != null)
                        {
                            Array.Copy(data, chars, len);
                            string serialNo = Encoding.Default.GetString(chars);
                            deviceInfo.SerialNo = CleanSerialNo(serialNo);
                            messageHandled = true;
                        }
                        break;
                }

                case PelneZa.PP_CMD_GET_FIRMWARE_ID: {
                        if (data != null) {
                            // Reads the first four bytes as one unsigned integer in the platform's
                            // byte order and keeps its decimal text.
                            deviceInfo.FirmwareId = BitConverter.ToUInt32(data, 0).ToString();
                            messageHandled = true;
                        }
                        break;
                }


                case PelneZa.PP_CMD_GET_SW_VERSION:
                    {
                        if (data != null) {
                            byte[] ba = new byte[8];
                            // Uses bytes 8 to 15, so data needs at least 16 bytes; ba[7]=2,
                            // ba[6]=1, ba[5]=1, ba[4]=5 give 2.1.0.65541, and the build part is
                            // always 0.
                            Array.Copy(data, 8, ba, 0, 8);
                            deviceInfo.Version = new Version(ba[7], ba[6], 0, (int)((uint)ba[5] << 16) + ba[4]);
                            messageHandled = true;
                        }
                        break;
                    }
            }
            return messageHandled;
        }

        /// <summary>
        /// Cuts the text at the first NUL, then at the first vertical tab (0x0B), dropping
        /// everything that follows. Each loop runs at most once, because the cut removes every
        /// later occurrence.
        /// </summary>
        private string CleanSerialNo(string ser) {
            string res = ser;
            while (res.Contains('\0'))
            {
                int idx = res.IndexOf('\0');
                res = res.Remove(idx, res.Length - idx);
            }
            while (res.Contains('\x0b'))
            {
                int idx = res.IndexOf('\x0b');
                res = res.Remove(idx, res.Length - idx);
            }
            return res;
        }
        public override Task<DeviceInfo> Execute()
        {
            // The task is returned without waiting; it completes later when the
            // BTP_FEATURE_ENDOF_HANDSHAKE reply reaches ReceiveDataCallback.
            Device.Connect(callback);
            return taskCompletionSource.Task;
        }

        internal override TaskCompletionSource<DeviceInfo> GetTaskCompletionSource()
        {
            return taskCompletionSource;
        }
    }
}

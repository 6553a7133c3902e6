/*
 * Requests the application firmware version and completes the task from Execute with a three-part
 * Version decoded from the PP_CMD_GET_APPLICATION_FW_VER reply.
 */
using System;
using System.Threading.Tasks;

namespace PelneZa.Commands
{
    internal class GetFirmwareVersionCommand : BaseCommand<Version>
    {
        public GetFirmwareVersionCommand(PelneZa device) : base(device) { }

        private TaskCompletionSource<Version> taskCompletionSource = new TaskCompletionSource<Version>();

        public override bool ReceiveDataCallback(byte[] data, int len, ushort command, byte isAck, byte errorCode, object userContext)
        {
            bool messageHandled = false;
            if (command == PelneZa.PP_CMD_GET_APPLICATION_FW_VER)
            {
                // Reads three 16-bit values from bytes 0-1, 2-3 and 4-5 in the platform's byte
                // order, so data needs at least six bytes; on little-endian, bytes 02 00 05 00 0A
                // 00 give 2.5.10.
                var ver = new Version(BitConverter.ToUInt16(data, 0), BitConverter.ToUInt16(data, 2), BitConverter.ToUInt16(data, 4));
                taskCompletionSource.SetResult(ver);
                messageHandled = true;
            }
            return messageHandled;
        }

        public override Task<Version> Execute()
        {
            Device.GetFWVersion();
            return taskCompletionSource.Task;
        }

        internal override TaskCompletionSource<Version> GetTaskCompletionSource()
        {
            return taskCompletionSource;
        }
    }
}

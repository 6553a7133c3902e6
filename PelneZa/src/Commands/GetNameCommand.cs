/*
 * Requests the device name and completes the task from Execute with the text decoded from the
 * PP_CMD_GET_DEVICE_NAME reply.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace PelneZa.Commands
{
    internal class GetNameCommand : BaseCommand<string>
    {
        public GetNameCommand(PelneZa device) : base(device) { }

        private TaskCompletionSource<string> taskCompletionSource = new TaskCompletionSource<string>();

        public override bool ReceiveDataCallback(byte[] data, int len, ushort command, byte isAck, byte errorCode, object userContext)
        {
            bool messageHandled = false;
            if (command == PelneZa.PP_CMD_GET_DEVICE_NAME) {
                // Decodes exactly len bytes as UTF-8, so data must hold at least that many bytes.
                var name = Encoding.UTF8.GetString(data, 0, len);
                // Drops the first NUL and everything after it, so a name padded with zeros, such
                // as "Pen" followed by five NULs, comes back as "Pen".
                if (name.Contains('\0'))
                {
                    int idx = name.IndexOf('\0');
                    name = name.Remove(idx, name.Length-idx);
                }
                taskCompletionSource.SetResult(name);
                messageHandled = true;
            }
            return messageHandled;
        }

        public override Task<string> Execute()
        {
            Device.GetDeviceName();
            return taskCompletionSource.Task;
        }

        internal override TaskCompletionSource<string> GetTaskCompletionSource()
        {
            return taskCompletionSource;
        }
    }
}

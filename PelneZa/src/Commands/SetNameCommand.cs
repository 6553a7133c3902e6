/*
 * Sends a new device name and completes the task from Execute with that same name when the
 * PP_CMD_SET_DEVICE_NAME reply arrives.
 */
using System;
using System.Threading.Tasks;

namespace PelneZa.Commands
{       
    internal class SetNameCommand : BaseCommand<string>
    {
        private string newName = string.Empty;

        public SetNameCommand(PelneZa device, string newName) : base(device)
        {
            if (string.IsNullOrEmpty(newName))
            {
                // Null or empty names are refused before anything is sent, and the exception's
                // message is the parameter name.
                throw new ArgumentException(nameof(newName));
            }
            this.newName = newName;
        }

        private TaskCompletionSource<string> taskCompletionSource = new TaskCompletionSource<string>();

        public override bool ReceiveDataCallback(byte[] data, int len, ushort command, byte isAck, byte errorCode, object userContext)
        {
            bool messageHandled = false;
            if (command == PelneZa.PP_CMD_SET_DEVICE_NAME) {
                // The result is the name that was sent, not one read back; the reply's payload is
                // ignored.
                taskCompletionSource.SetResult(this.newName);
                messageHandled = true;
            }
            return messageHandled;
        }

        public override Task<string> Execute()
        {
            Device.SetDeviceName(this.newName);
            return taskCompletionSource.Task;
        }

        internal override TaskCompletionSource<string> GetTaskCompletionSource()
        {
            return taskCompletionSource;
        }
    }
}

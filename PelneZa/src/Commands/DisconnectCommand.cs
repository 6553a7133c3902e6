/*
 * Starts a disconnect and completes its task with true once the PP_CMD_DISC_USB_BT_CONN reply is
 * routed to ReceiveDataCallback. The reply's payload and error code are not looked at, so the
 * result is never false.
 */
using System.Threading.Tasks;

namespace PelneZa.Commands
{
    internal class DisconnectCommand : BaseCommand<bool>
    {
        public DisconnectCommand(PelneZa device) : base(device) { }

        private TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>();

        public override bool ReceiveDataCallback(byte[] data, int len, ushort command, byte isAck, byte errorCode, object userContext)
        {
            bool messageHandled = false;
            // A second matching reply makes SetResult throw, because the task is already complete.
            if (command == PelneZa.PP_CMD_DISC_USB_BT_CONN) {
                taskCompletionSource.SetResult(true);
                messageHandled = true;
            }
            return messageHandled;
        }

        public override Task<bool> Execute()
        {
            Device.DisconnectBTP();
            return taskCompletionSource.Task;
        }

        internal override TaskCompletionSource<bool> GetTaskCompletionSource()
        {
            return taskCompletionSource;
        }
    }
}

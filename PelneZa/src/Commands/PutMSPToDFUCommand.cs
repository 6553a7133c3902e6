/*
 * Asks the device to put its MSP430 into DFU mode and completes the task from Execute with true
 * once the PP_CMD_PUT_MSPINDFU reply arrives.
 */
using System.Threading.Tasks;

namespace PelneZa.Commands
{
    internal class PutMSPToDFUCommand : BaseCommand<bool>
    {
        public PutMSPToDFUCommand(PelneZa device) : base(device) { }

        private TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>();

        public override bool ReceiveDataCallback(byte[] data, int len, ushort command, byte isAck, byte errorCode, object userContext)
        {
            bool messageHandled = false;
            if (command == PelneZa.PP_CMD_PUT_MSPINDFU) {
                // The reply's data and error code are not read, so the result is never false; a
                // repeated reply makes SetResult throw.
                taskCompletionSource.SetResult(true);
                messageHandled = true;
            }
            return messageHandled;
        }

        public override Task<bool> Execute()
        {
            Device.PutMSP430InDFU();
            return taskCompletionSource.Task;
        }

        internal override TaskCompletionSource<bool> GetTaskCompletionSource()
        {
            return taskCompletionSource;
        }
    }
}

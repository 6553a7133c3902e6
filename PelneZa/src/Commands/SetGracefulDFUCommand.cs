/*
 * Starts preparing the device for graceful DFU and completes the task from Execute with whether
 * the PP_CMD_GRACEFUL_DFU_READY reply reports readiness.
 */
using System.Threading.Tasks;

namespace PelneZa.Commands
{
    internal class SetGracefulDFUCommand : BaseCommand<bool>
    {
        public SetGracefulDFUCommand(PelneZa device) : base(device) { }

        private TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>();

        public override bool ReceiveDataCallback(byte[] data, int len, ushort command, byte isAck, byte errorCode, object userContext)
        {
            bool messageHandled = false;
            if (command == PelneZa.PP_CMD_GRACEFUL_DFU_READY)
            {
                // The result is true only when the first payload byte is zero, and the reply must
                // carry at least one byte.
                taskCompletionSource.SetResult(data[0] == 0);
                messageHandled = true;
            }
            return messageHandled;
        }

        public override Task<bool> Execute()
        {
            Device.StartPrepareGracefulDFU();
            return taskCompletionSource.Task;
        }

        internal override TaskCompletionSource<bool> GetTaskCompletionSource()
        {
            return taskCompletionSource;
        }
    }
}

/*
 * Asks for the graceful DFU state and completes the task returned by Execute with a flag from the
 * PP_CMD_GRACEFUL_DFU_STATE reply.
 */
using System.Threading.Tasks;

namespace PelneZa.Commands
{
    internal class GetGracefulDFUCommand : BaseCommand<bool>
    {
        public GetGracefulDFUCommand(PelneZa device) : base(device) { }

        private TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>();

        public override bool ReceiveDataCallback(byte[] data, int len, ushort command, byte isAck, byte errorCode, object userContext)
        {
            bool messageHandled = false;
            if (command == PelneZa.PP_CMD_GRACEFUL_DFU_STATE)
            {
                // The result is true only when the first payload byte is zero and false for any
                // other value; the reply must carry at least one byte.
                taskCompletionSource.SetResult(data[0] == 0);
                messageHandled = true;
            }
            return messageHandled;
        }

        public override Task<bool> Execute()
        {
            Device.GetGracefulDFUState();
            return taskCompletionSource.Task;
        }

        internal override TaskCompletionSource<bool> GetTaskCompletionSource()
        {
            return taskCompletionSource;
        }
    }
}

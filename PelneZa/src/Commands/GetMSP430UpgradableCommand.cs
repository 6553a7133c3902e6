/*
 * Asks whether the MSP430 can be upgraded and completes the task from Execute with the answer
 * carried in the PP_CMD_GET_MSPUPGARDSTATE reply.
 */
using System.Threading.Tasks;

namespace PelneZa.Commands
{
    internal class GetMSP430UpgradableCommand : BaseCommand<bool>
    {
        public GetMSP430UpgradableCommand(PelneZa device) : base(device) { }

        private TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>();

        public override bool ReceiveDataCallback(byte[] data, int len, ushort command, byte isAck, byte errorCode, object userContext)
        {
            bool messageHandled = false;
            if (command == PelneZa.PP_CMD_GET_MSPUPGARDSTATE) {
                // Only a payload whose first byte is zero yields true; a missing payload or any
                // non-zero first byte yields false, and either way the reply counts as handled.
                if (data != null && data[0] == 0)
                {
                    taskCompletionSource.SetResult(true);
                } else
                {
                    taskCompletionSource.SetResult(false);
                }
                messageHandled = true;
            }
            return messageHandled;
        }

        public override Task<bool> Execute()
        {
            Device.GetMSPUpgradable();
            return taskCompletionSource.Task;
        }

        internal override TaskCompletionSource<bool> GetTaskCompletionSource()
        {
            return taskCompletionSource;
        }
    }
}

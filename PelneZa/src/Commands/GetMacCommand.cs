/*
 * Requests the Bluetooth MAC address and completes the task from Execute with it as
 * colon-separated hex text.
 */
using System.Threading.Tasks;

namespace PelneZa.Commands
{
    internal class GetMacCommand : BaseCommand<string>
    {
        public GetMacCommand(PelneZa device) : base(device) { }

        private TaskCompletionSource<string> taskCompletionSource = new TaskCompletionSource<string>();

        public override bool ReceiveDataCallback(byte[] data, int len, ushort command, byte isAck, byte errorCode, object userContext)
        {
            bool messageHandled = false;
            // A matching reply with null data is left unhandled, and the task stays pending.
            if (command == PelneZa.PP_CMD_GET_MAC_ADDRESS && data != null) {

                // Uses the first six bytes as lowercase two-digit hex; for example 00 1A 7D DA 71
                // 13 become "00:1a:7d:da:71:13".
                string btaddr = $"{data[0],2:x2}:{data[1],2:x2}:{data[2],2:x2}:{data[3],2:x2}:{data[4],2:x2}:{data[5],2:x2}";
                taskCompletionSource.SetResult(btaddr);
                messageHandled = true;
            }
            return messageHandled;
        }

        public override Task<string> Execute()
        {
            Device.GetBTMacAddress();
            return taskCompletionSource.Task;
        }

        internal override TaskCompletionSource<string> GetTaskCompletionSource()
        {
            return taskCompletionSource;
        }
    }
}

/*
 * Requests the battery level and turns the one-byte BTP_FEATURE_GET_BATTERY reply into a
 * BatteryLevel, completing the task returned by Execute.
 */
using System.Threading.Tasks;

namespace PelneZa.Commands
{
    internal class GetBatteryLevelCommand : BaseCommand<BatteryLevel>
    {
        public GetBatteryLevelCommand(PelneZa device) : base(device) { }

        private TaskCompletionSource<BatteryLevel> taskCompletionSource = new TaskCompletionSource<BatteryLevel>();

        public override bool ReceiveDataCallback(byte[] data, int len, ushort command, byte isAck, byte errorCode, object userContext)
        {
            bool messageHandled = false;
            if (command == BTPCommand.BTP_FEATURE_GET_BATTERY) {
                if (data != null)
                {
                    var batteryLevel = new BatteryLevel();
                    // The top bit flags charging and the low seven bits hold the level; for
                    // example 0xE4 gives charging with level 100, and 0x32 gives not charging with
                    // level 50.
                    batteryLevel.IsCharging = (data[0] & 0x80) == 0x80;
                    batteryLevel.Level = (byte)(data[0] & 0x7F);
                    taskCompletionSource.SetResult(batteryLevel);
                } else
                {
                    // A reply with no data still completes the task, but with null, so callers
                    // must check for it.
                    taskCompletionSource.SetResult(null);
                }
                messageHandled = true;
            }
            return messageHandled;
        }

        public override Task<BatteryLevel> Execute()
        {
            Device.GetBatteryLevel();
            return taskCompletionSource.Task;
        }

        internal override TaskCompletionSource<BatteryLevel> GetTaskCompletionSource()
        {
            return taskCompletionSource;
        }
    }
}

/*
 * Wraps a PelneZa device so that each device request returns a Task, and runs only one request at
 * a time. Connect starts the BTP engine and opens the HID link when the device is disconnected,
 * then runs a ConnectCommand that is given ReceiveDataCallback. ExecuteCommand claims the shared
 * currentCommandCallback slot for one BaseCommand, and ReceiveDataCallback forwards each device
 * reply to whichever command holds that slot. Each command gets DEVICE_COMMAND_RETRIES attempts of
 * up to DEVICE_COMMAND_TIMEOUT ms each, and its task ends with the result or an exception.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

namespace PelneZa.Commands {
    public class AsyncDevice {
        /// <summary>
        /// Milliseconds that one attempt may take before ExecuteCommand stops waiting on it.
        /// </summary>
        public const int DEVICE_COMMAND_TIMEOUT = 5000;
        /// <summary>
        /// Total attempts, not extra ones: the loop counts down from 3 to 1.
        /// </summary>
        public const int DEVICE_COMMAND_RETRIES = 3;

        PelneZa device;

        /// <summary>
        /// Holds the running command's reply handler, and is null while no command runs;
        /// ExecuteCommand sets it and clears it.
        /// </summary>
        Func<byte[], int, ushort, byte, byte, object, bool> currentCommandCallback;
        /// <summary>
        /// Guards only the check-and-set in ExecuteCommand, so two callers can't both see an empty
        /// slot; clearing uses Interlocked without the lock.
        /// </summary>
        object callbacksLock = new object();

        public IntPtr Handle {
            get {
                return device.DeviceHandle;
            }
        }

        public bool IsOpened {
            get {
                return !device.IsDisconnected;
            }
        }

        public PelneZa BTPDevice {
            get {
                return device;
            }
        }

        public AsyncDevice(PelneZa device) {
            if (device == null) throw new ArgumentNullException("device");
            this.device = device;
            // PelneZa passes UserContext back in every data callback, so this links responses to
            // this wrapper.
            device.UserContext = this; 
        }


        /// <summary>
        /// Reads the slot once into a local, so a clear on another thread between the null check
        /// and the call can't turn into a call on null. The command's bool result is dropped.
        /// </summary>
        private void ReceiveDataCallback(byte[] data, int len, ushort command, byte isAck, byte errorCode, object userContext) {
            var callback = currentCommandCallback;
            if (callback != null) {
                callback(data, len, command, isAck, errorCode, userContext);
            }
        }

        /// <summary>
        /// Setup failures give a null result, not a faulted task; when already connected, only the
        /// handshake command runs.
        /// </summary>
        public Task<DeviceInfo> Connect() {
            if (device.IsDisconnected) {
                // Start must come before InitBTP, which hands the delegates stored here to the
                // engine.
                device.Start(device.ready_to_send, device.client_action);
                if (!device.InitBTP(0)) {
                    return Task.FromResult<DeviceInfo>(null);
                }

                var result = device.OpenDevice(new PelneZa.pHIDCallback(device.read_file_completion_proxy));
                if (result != 0) {
                    return Task.FromResult<DeviceInfo>(null);
                }
            }

            return ExecuteCommand(new ConnectCommand(device, ReceiveDataCallback));
        }

        public Task<string> GetName() {
            return ExecuteCommand(new GetNameCommand(device));
        }

        public Task<string> SetName(string name) {
            return ExecuteCommand(new SetNameCommand(device, name));
        }

        public Task<BatteryLevel> GetBatteryLevel() {
            return ExecuteCommand(new GetBatteryLevelCommand(device));
        }

        public Task<Version> GetFirmwareVersion() {
            return ExecuteCommand(new GetFirmwareVersionCommand(device));
        }

        public Task<string> GetMac() {
            return ExecuteCommand(new GetMacCommand(device));
        }

        public Task<bool> GetMSP430Upgradable() {
            return ExecuteCommand(new GetMSP430UpgradableCommand(device));
        }

        public Task<bool> PutMSP430InDFU() {
            return ExecuteCommand(new PutMSPToDFUCommand(device));
        }

        public Task<bool> GetGracefulDFU() {
            return ExecuteCommand(new GetGracefulDFUCommand(device));
        }

        public Task<bool> StartGracefulDFU() {
            return ExecuteCommand(new SetGracefulDFUCommand(device));
        }

        /// <summary>
        /// Already-closed devices report true at once. Otherwise the returned task is the command's
        /// own, so it can finish before TerminateBTP has run.
        /// </summary>
        public Task<bool> Disconnect() {
            if (!IsOpened) {
                return Task.FromResult(true);
            }
            var task = ExecuteCommand(new DisconnectCommand(device));
            // The continuation runs whether the command succeeded or failed, so the engine is
            // terminated either way.
            task.ContinueWith((t) => device.TerminateBTP()).ConfigureAwait(false);
            return task;
        }

        public void Close() {
            device.CloseDevice();
        }

        public override string ToString() {
            return Handle.ToString();
        }

        /// <summary>
        /// Polling interval, in ms, while ExecuteCommand waits for the slot to free up.
        /// </summary>
        const int DELAY_BETWEEN_COMMANDS = 150;

        /// <summary>
        /// Blocks the calling thread until no other command holds the slot, then runs the attempts
        /// on the thread pool. Example: if another command holds the slot for 400 ms more, the
        /// caller sleeps three times, about 450 ms, before claiming it.
        /// </summary>
        private Task<T> ExecuteCommand<T>(BaseCommand<T> command) {

            while (true) {
                lock (callbacksLock) {
                    if (currentCommandCallback == null) {
                        Interlocked.Exchange(ref currentCommandCallback, command.ReceiveDataCallback);
                        break;
                    }
                }
                Thread.Sleep(DELAY_BETWEEN_COMMANDS);
            }

            bool error = true;
            Exception fault = null;

            TaskCompletionSource<T> tcs =new TaskCompletionSource<T>();
            Task.Run(() =>
            {
                for (int i = DEVICE_COMMAND_RETRIES; i > 0; i--)
                {
                    var c = command.Execute();

                    // Returns when the attempt finishes or after 5000 ms, whichever is first; a
                    // timed-out attempt's result is never read.
                    Task.WaitAny(c, Task.Delay(DEVICE_COMMAND_TIMEOUT));
                    if (!c.IsCompleted|| c.Exception!=null)
                    {
                        // A timed-out attempt sets fault to null, so only the last attempt counts:
                        // if attempt 1 throws and attempts 2 and 3 time out, the task fails with
                        // CommandTimeoutException.
                        fault = c.Exception?.InnerException;
                        continue;
                    }
                    // The slot is freed before SetResult, so a continuation on the returned task
                    // can start the next command without waiting.
                    Interlocked.Exchange(ref currentCommandCallback, null);

                    tcs.SetResult(c.Result);
                    error = false;
                    break;
                }

                if (error)
                {
                    Interlocked.Exchange(ref currentCommandCallback, null);
                    tcs.SetException(fault ?? new CommandTimeoutException());
                }
            }).ConfigureAwait(false);


            return tcs.Task;
        }
    }

    /// <summary>
    /// Base for one device request: Execute sends it and returns a task, while ReceiveDataCallback
    /// is installed in AsyncDevice's slot to receive the replies.
    /// </summary>
    internal abstract class BaseCommand<T> {
        protected PelneZa Device {
            get;
            set;
        }

        public BaseCommand(PelneZa device) {
            if (device == null) throw new ArgumentNullException("device");
            Device = device;
        }

        public abstract bool ReceiveDataCallback(byte[] data, int len, ushort command, byte isAck, byte errorCode, object userContext);
        public abstract Task<T> Execute();

        internal abstract TaskCompletionSource<T> GetTaskCompletionSource();
    }

    /// <summary>
    /// Used when every attempt fails without an exception.
    /// </summary>
    class CommandTimeoutException : Exception {
        public CommandTimeoutException() : base(string.Format("Command timed out")) { }
    }

    public class BatteryLevel {
        public bool IsCharging {
            get;
            set;
        }

        public byte Level {
            get;
            set;
        }

        /// <summary>
        /// Example: Level 80 and IsCharging true give "80% charge=True".
        /// </summary>
        public override string ToString() {
            return string.Format("{0}% charge={1}", Level, IsCharging);
        }
    }
}

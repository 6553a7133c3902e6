/*
 * Connects to attached devices over one of two transports, BCD or BTP, and fills a caller-supplied
 * Device with identity, firmware and battery data. It also drives the steps that put a device into
 * DFU mode. Every public connect or DFU method holds threadSafeObj for its whole run, so those
 * methods never overlap. The BTP path collects results into shared fields from task continuations
 * and copies them onto the Device only after all reads have finished. GracefulDFU ties a polling
 * timer, a timeout runner and an idle loop together through the shared doTheDfu and
 * receivedValueToCheckDevice flags.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using PelneZa;
using PelneZa.Commands;
using System.Windows.Forms;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;

namespace TelriZo
{
    public class DeviceManager
    {
        /// <summary>
        /// Reset to 0 in init and read through NumberOfDevices. No method in this class changes it
        /// afterwards.
        /// </summary>
        private int numberOfDevices;
        private string vendorId;
		/// <summary>
		/// Held only around the Join in RunWithTimeout, so concurrent timed runs wait their turn.
		/// </summary>
		private object mutex;				// mutually exclusive lock
		private Object threadSafeObj;				// general lock for thread safety
		/// <summary>
		/// Guards writes of percentageProgress made through the Percentage setter. Reads take no
		/// lock.
		/// </summary>
		private object percentageLock = new object();
		private float percentageProgress;   // this is the percentage progress from the dfu callback     
        private const int timeToWait = 1000;
        private const int timeToTurnOff = 10000;
        /// <summary>
        /// Pending rename state. SetNewDeviceName fills these three fields and
        /// CancelSetNewDeviceName clears them. ConnectToConnectedDevice_BTP applies the rename when
        /// a connected device's formatted serial equals this value.
        /// </summary>
        private string deviceNewNameSerialNo = ""; // if matches the serial no. give the device this new name
        private bool needNewName = false;
        private string deviceNewName;
		/// <summary>
		/// Created anew each time StartGracefulDFU succeeds. Its Elapsed handler polls the device
		/// every 500 ms.
		/// </summary>
		private System.Timers.Timer dfuTimer;
        private Device gracefulDfuDevice;
        // just for the tickercallback for the graceful DFU
        private bool isCharging;
        private string battery;
        private string color;
        private string firmwareID;
        private string firmwareVersion;
        private string serialNo;
        private string devName;
        private int verMajor;
        private int verMinor;
        private int verRevision;
        /// <summary>
        /// doTheDfu becomes true once the device answers that graceful DFU is ready. GracefulDFU
        /// reads it after the timeout run to decide its result.
        /// </summary>
        private bool doTheDfu;
        private bool receivedValueToCheckDevice;
        /// <summary>
        /// Serializes the timer handler with the timeout cleanup in GracefulDFU, so the flag reset
        /// and timer stop can't interleave with a tick.
        /// </summary>
        private object tickerLock = new object();
        /// <summary>
        /// Set on every BTP connect: read from a pid 0x200 device, Unsupported for any other.
        /// </summary>
        private Device.MSPUpgradable mspUpgradable = Device.MSPUpgradable.Unsupported;

        /// <summary>
        /// Starts at 0 in init. Within this class, only the failure path of PutMSP430IntoDFU
        /// changes it, by decrementing it after closing the session.
        /// </summary>
        private int hidOpenCloseCount;

        /// <summary>
        /// Only records the request and returns dev unchanged. The rename happens inside the next
        /// ConnectToConnectedDevice_BTP whose formatted serial matches dev.deviceSerial. dev must
        /// not be null.
        /// </summary>
        public Device SetNewDeviceName(string newName, Device dev)
        {
            needNewName = true;
            deviceNewName = newName;
            deviceNewNameSerialNo = dev.deviceSerial;
            return dev;
        }

        /// <summary>
        /// Clears the pending rename, so a later BTP connect keeps the name read from the device.
        /// </summary>
        public void CancelSetNewDeviceName()
        {
            needNewName = false;
            deviceNewName = "";
            deviceNewNameSerialNo = "";   
        }

        /// <summary>
        /// Both locks are created before any method can run, since every connect and DFU method
        /// locks threadSafeObj and RunWithTimeout locks mutex.
        /// </summary>
        public DeviceManager(string vid)
        {
            threadSafeObj = new Object();
            mutex = new object();
            vendorId = vid;
            init();
        }

        /// <summary>
        /// init - initializes necessary data members: numberOfDevices = 0, percentageProgress = 0
        /// </summary>
        /// <returns></returns>
        private void init()
        {
            numberOfDevices = 0;         
            percentageProgress = 0;
            hidOpenCloseCount = 0;
        }

        /// <summary>
        /// Unregisters the handle and clears IsConnectedToBCD, so the next
        /// ConnectToConnectedDevice_BCD builds a fresh BCD client and rereads all identity data.
        /// This method takes no lock.
        /// </summary>
        public void RemoveConnectedDevice_BCD(Device actDevice)
        {
            Logger.LogInfo(string.Format("Removing device vid={0}, pid={1}", actDevice.vendorId, actDevice.productId));
            BixHidWin.BixHidWin_removeDevice(actDevice.DeviceHandle);
            actDevice.IsConnectedToBCD = false;
        }

        /// <summary>
        /// ConnectToConnectedDevice - Given the device path, vendor and product Id and the device, the following method
        /// connects to the device over BCD if it is not connected yet and reads its color, serial number, name,
        /// firmware version and active update session. Battery data is read in either case.
        /// </summary>
        /// <returns>Null in case of error, connected Device otherwise</returns>
        public Device ConnectToConnectedDevice_BCD(string deviceP, ushort vid, ushort pid, Device actDevice)
        {
            Logger.LogInfo(string.Format("Connecting to device vid={0:X4}, pid={1:X4}, path={2}", vid, pid, deviceP));

            Logger.LogDebug("In ConnectToConnectedDevice_BCD function, right before lock");
            lock (threadSafeObj)
            {
                Logger.LogDebug("In ConnectToConnectedDevice_BCD function, inside lock");
                // device is the caller's own object, not a copy. Fields are set on it in place, so
                // a null return can still leave it partly filled.
                Device device = actDevice;
                device.DevicePath = deviceP;
                try
                {
                    Logger.LogDebug("\nRight before device connected check ...\n");
                    // Identity data is read only on the first connect. An already-connected device
                    // skips straight to the battery read.
                    if (!device.IsConnectedToBCD)
                    {
                        Logger.LogDebug("=== Gettng new BCD Client ===");

                        // The client must exist before the notification callback is registered,
                        // because that callback is a method of the client. Logging and
                        // notification callbacks are set through static BixHidWin calls, not per
                        // device.
                        device.BCDObjectd = new BixHidWin(device.DeviceHandle, device.DeviceContext, device.vendorId, device.productId, null);
                        BixHidWin.BixHidWin_addDevice(device.DeviceHandle, device.DeviceContext);
                        BixHidWin.BixHidWin_enableDeviceLogging(false);
                        BixHidWin.SetLoggingCallback(new BixHidWin.bhw_logging_callback(Logger.BCDLoggingCallback));
                        BixHidWin.SetNotificationCallback(new BixHidWin.callBackPostNotification(device.BCDObjectd.BCDNotificationCallback));

                        // Product and vendor IDs are stored as decimal strings, e.g. pid 0x2000
                        // becomes "8192".
                        device.productId = pid.ToString();
                        device.vendorId = vid.ToString();
                        device.DeviceType = MapDevType(pid);
                        device.MspUpgradable = Device.MSPUpgradable.No; // N/A. Already packed in BCD

                        // Color
                        byte colorId = device.BCDObjectd.GetColorID();
                        // The color byte is stored as a decimal string, e.g. 10 becomes "10". The
                        // BTP path instead parses its color text as hex before storing it.
                        device.colorId = Convert.ToInt32(colorId).ToString();
                        // Serial
                        string serialNumber = device.BCDObjectd.GetSerialNumber();
                        // The serial is formatted with the decimal color string, whereas the BTP
                        // path passes its raw hex color text.
                        device.deviceSerial = FormatSerialNo(serialNumber, pid, device.colorId);
                        // Name
                        device.deviceName = device.BCDObjectd.GetDeviceName();

                        // Firmware version
                        bool btStateReady = false;
                        // Polls the BT state up to 10 times, 500 ms apart, so it waits about 5 s
                        // at most. On failure it returns null with IsConnectedToBCD still false,
                        // so the next call runs the full setup again.
                        for (int i = 0; i < 10; i++)
                        {
                            byte btState = device.BCDObjectd.GetBTState();
                            if (btState > 0)
                            {
                                btStateReady = true;
                                break;
                            }
                            System.Threading.Thread.Sleep(500);
                        }
                        if (!btStateReady)
                        {
                            Logger.LogError("\nBT state still not ready in ConnectToConnectedDevice_BCD\n");
                            return null;
                        }

                        // If the version read fails, the version fields keep their earlier values
                        // and the connect still succeeds.
                        if (device.BCDObjectd.GetFirmwareVersionData())
                        {
                            device.firmwareVersion = device.BCDObjectd.GetFirmwareVersionString();
                            device.VersionMajor = device.BCDObjectd.GetVersionMajor();
                            device.VersionMinor = device.BCDObjectd.GetVersionMinor();
                            device.VersionRevision = device.BCDObjectd.GetVersionBuild();

                            device.currentFirmwareId = device.firmwareVersion; // may need to format
                        }

                        // Part of the re-work for Config updating.
                        byte actSess = device.BCDObjectd.GetActiveUpdateSession();
                        // A session on IAP or SPP marks the device as updating, and UNKNOWN or USB
                        // clears the mark. Any other value leaves isUpating as it was.
                        if (actSess == (byte)BixHidWin.BCD_FWUP_TRANSPORT_e.BCD_FWUP_TRANSPORT_IAP
                            || actSess == (byte)BixHidWin.BCD_FWUP_TRANSPORT_e.BCD_FWUP_TRANSPORT_SPP)
                        {
                            Logger.LogInfo(string.Format("*** Transfer in progress over another transport {0} ***", actSess));
                            device.isUpating = true;
                        }
                        else if (actSess == (byte)BixHidWin.BCD_FWUP_TRANSPORT_e.BCD_FWUP_TRANSPORT_UNKNOWN
                            || actSess == (byte)BixHidWin.BCD_FWUP_TRANSPORT_e.BCD_FWUP_TRANSPORT_USB)
                        {
                            Logger.LogInfo(string.Format("*** Good active session value {0} ***", actSess));
                            device.isUpating = false;
                        }


                        // Set only after every read above has run. An exception before this point
                        // returns null and leaves the flag false.
                        device.IsConnectedToBCD = true;

                    } //****************************** End of device connected check

                    // Get battery data; works even if device is already connected
                    if (device.BCDObjectd.GetBatteryData())
                    {
                        device.batteryLevel = device.BCDObjectd.GetBatteryLevel().ToString();
                        device.isCharging = device.BCDObjectd.IsBatteryCharging();
                    }

                    Logger.LogDebug("\n... End ConnectToConnectedDevice_BCD\n");
                }
                catch (Exception e)
                {
                    Logger.LogError("Exception in ConnectToConnectedDevice_BCD: " + e.Message);
                    return null;
                }
                return device;
            }
        }

        /// <summary>
        /// Opens a new BTP session on every call, with no already-connected check. It takes
        /// version, firmware id, serial and color from the connect result and applies any pending
        /// rename. Then it reads name, battery and firmware version in parallel and copies
        /// everything onto actDevice. It returns null when the connect faults or any later step
        /// throws.
        /// </summary>
        public Device ConnectToConnectedDevice_BTP(string deviceP, ushort vid, ushort pid, Device actDevice)
        {
            Logger.LogInfo(string.Format("Connecting to device vid={0:X4}, pid={1:X4}, path={2}", vid, pid, deviceP));

            Logger.LogDebug("In ConnectToConnectedDevice function, right before lock");
            lock (threadSafeObj)
            {
                Logger.LogDebug("In ConnectToConnectedDevice function, inside lock");
                Device _device = actDevice;
                _device.DevicePath = deviceP;

                    try
                    {
                        Logger.LogDebug("Right before new PelneZa");

                        // Replaces any earlier BTP session object on the device.
                        _device.BTPObjectd = new PelneZa.PelneZa(_device.DeviceHandle,_device.DeviceContext,_device.vendorId,_device.productId, null);

                        var manager = new PelneZa.Commands.AsyncDevice(_device.BTPObjectd);
                        // A failed connect gives null, as the other failures do.
                        Task connectionTask = manager.Connect().ContinueWith(connectTask =>
                        {
                            if (connectTask.Exception != null)
                            {
                                // smooth recovery required
                                _device = null;
                            }
                            else
                            {
								// The connect result already carries version, firmware id, serial
								// and color, so no further commands are needed for them.
								verMajor = connectTask.Result.Version.Major;
								verMinor = connectTask.Result.Version.Minor;
								verRevision = connectTask.Result.Version.Revision;
								firmwareID = connectTask.Result.FirmwareId;
								serialNo = connectTask.Result.SerialNo;
								color = connectTask.Result.Color;

								if (needNewName)
								{
                                    // The serial is formatted the same way it is stored on the
                                    // Device, so it can be compared with the value
                                    // SetNewDeviceName took from dev.deviceSerial.
                                    if (FormatSerialNo(serialNo, pid, color) == deviceNewNameSerialNo)
									{
                                        // .Result blocks this continuation until the rename
                                        // finishes. needNewName is cleared only on a match, so a
                                        // pending rename waits for the right device.
                                        var newNameResult = manager.SetName(deviceNewName).Result;
										Logger.LogInfo("=>Changed the old name to : " + deviceNewName);
										needNewName = false;

										_device.RemoveBatteryChecking(); 
                                        
								    }
								}

                                Logger.LogDebug("Getting device name");
                                // The three reads run concurrently, and each continuation writes
                                // its own shared field. All of them are joined at WaitAll before
                                // any field is copied.
                                Task task1 = manager.GetName().ContinueWith(_task =>
                                {
                                    devName = _task.Result;
                                });

                                Logger.LogDebug("Getting battery level");
                                Task task2 = manager.GetBatteryLevel().ContinueWith(_task =>
                                {
                                    battery = _task.Result.Level.ToString();
                                    isCharging = _task.Result.IsCharging;
                                });

                                Logger.LogDebug("Getting firmware version");
                                Task task3 = manager.GetFirmwareVersion().ContinueWith(_task =>
                                {
                                    firmwareVersion = _task.Result.ToString();

                                    // Only pid 0x200 with firmware at or above 1.2.14 is queried.
                                    // Version compares part by part, so 1.2.20 qualifies and 1.2.9
                                    // does not. A version string that Version cannot parse throws,
                                    // and the connect returns null.
                                    if (pid == 0x200)
                                    {
                                        if (new Version(firmwareVersion) >= new Version("1.2.14"))
                                        {
                                            Logger.LogDebug("Getting MSP upgradable");
                                            manager.GetMSP430Upgradable().ContinueWith(_msptask =>
                                            {
                                                // A faulted query records TimedOut instead of
                                                // throwing, so the connect still succeeds.
                                                if (_msptask.Exception == null)
                                                    mspUpgradable = _msptask.Result ? Device.MSPUpgradable.Yes : Device.MSPUpgradable.No;
                                                else
                                                {
                                                    Logger.LogError("Failed at Get MSP Upgradable");
                                                    mspUpgradable = Device.MSPUpgradable.TimedOut;
                                                }
                                                    
                                            }, TaskContinuationOptions.AttachedToParent).Wait();
                                        }
                                        else
                                        {
                                            mspUpgradable = Device.MSPUpgradable.Unsupported;
                                        }
                                    }
                                    else
                                    {
                                        mspUpgradable = Device.MSPUpgradable.Unsupported;
                                    }

                                });

                                // If any of the three reads faulted, WaitAll throws and the whole
                                // connect returns null through the catch below.
                                Task.WaitAll(task1, task2, task3);
                                // Function of last resort.
                                // If for any reason the device name doesn't come out (aka in the PowerZentatro Pro case)
                                // run this function to finally get the correct device name
                                if (String.IsNullOrEmpty(devName))
                                {
                                    // Falls back to a name lookup by the decimal product ID when
                                    // the device returned no name.
                                    ZentatroHttpPostImpl obj = new ZentatroHttpPostImpl();
                                    QueryDeviceName q = new QueryDeviceName(obj, pid.ToString());
                                    devName = q.GetDeviceName();
                                }

                                // Color arrives as hex text and is stored in decimal, e.g. "0A"
                                // becomes "10".
                                _device.colorId = Convert.ToInt32(color, 16).ToString();
                                _device.deviceName = devName;
                                _device.deviceSerial = FormatSerialNo(serialNo, pid, color);
                                _device.productId = pid.ToString();
                                _device.vendorId = vid.ToString();
                                _device.currentFirmwareId = firmwareID;
                                _device.batteryLevel = battery;
                                _device.isCharging = isCharging;
                                _device.firmwareVersion = firmwareVersion;
                                _device.DeviceType = MapDevType(pid);
                                _device.VersionMajor = verMajor;
                                _device.VersionMinor = verMinor;
                                _device.VersionRevision = verRevision;
                                _device.MspUpgradable = mspUpgradable;
                            }
                        });
                        // Blocks until the continuation and everything it waits on have finished.
                        // A fault inside surfaces here as an exception.
                        connectionTask.Wait();

                        Logger.LogDebug("Right before starting BTP");

                    }
                    catch (Exception e)
                    {
                        Logger.LogError("Exception in ConnectToConnectedDevice_BTP: " + e.Message);
                        return null;
                    }
                
 
                // Null when the connect faulted; otherwise the same object that was passed in, now
                // filled.
                return _device;
            }
        }

        public Device PutMSP430IntoDFU(Device dev) 
        {
            // Opens a new BTP session. If the command fails the session is closed and the
            // open/close counter goes down. A failed connect or command gives null.
            lock (threadSafeObj)
            {
                // Replaces any earlier BTP session object on dev with a new one.
                dev.BTPObjectd = new PelneZa.PelneZa(dev.DeviceHandle, dev.DeviceContext, dev.vendorId, dev.productId, null);

                var manager = new AsyncDevice(dev.BTPObjectd);
                Task connectionTask = manager.Connect().ContinueWith(connectTask =>
                {
                    if (connectTask.Exception != null)
                    {
                        // smooth recovery required
                        dev = null;
                    }
                    else
                    {
                        // The inner Wait keeps connectionTask from completing until the command
                        // has either set InDFU or nulled dev, so the value returned below is
                        // final.
                        manager.PutMSP430InDFU().ContinueWith(_task =>
                        {
                            if (_task.Exception != null)
                            {
                                manager.Close();
                                // The counter is decremented inside the log text, so from its
                                // starting 0 the first failure logs -1.
                                Logger.LogDebug("DeviceManager HID Open-Close Count is " + --hidOpenCloseCount);
                                Logger.LogError("Failed to put MSP430 into DFU mode");
                                dev = null;
                            }
                            else
                            {
                                dev.InDFU = true;
                            }

                        }, TaskContinuationOptions.AttachedToParent).Wait();
                    }
                });
                connectionTask.Wait();

                return dev;
            }
        }

        /// <summary>
        /// Stored as a float but exposed as an int. The setter only stores whole numbers, so a
        /// value written here reads back unchanged, e.g. 57 gives 57.
        /// </summary>
        public int Percentage
        {
            get { return (int)percentageProgress; }
            set { lock (percentageLock) { percentageProgress = value; } }
        }

        public int NumberOfDevices
        {
            get { return numberOfDevices; }
        }

        /// <summary>
        /// Known product IDs map to fixed names. Any other ID is looked up with QueryDeviceName,
        /// and a nonempty answer is upper-cased with the culture named in TrayServer.cultureString,
        /// e.g. "studio" becomes "STUDIO". An empty answer keeps the resource default.
        /// </summary>
        private string MapDevType(ushort pid)
        {
            string ret = TelriZo.Properties.Resources.ZentatroDevice;
            switch (pid)
            {
                case 0x2000:
                    ret = "PILL";
                    break;
                case 0x2100:
                    ret = "PILL XL";
                    break;
                case 0x200:
                    ret = "STUDIO\nWIRELESS";
                    break;
                case 0x1200:
                    ret = "POWERBEATS²\nWIRELESS";
                    break;
                case 0x600:
                    ret = "SOLO²\nWIRELESS";
                    break;
                case 0x2600:
                    ret = "PILL⁺";
                    break;
                default:
                    // query the server for the device name of this product ID
                    // if we get a result, assign it to ret
                    ZentatroHttpPostImpl b = new ZentatroHttpPostImpl();
                    QueryDeviceName q = new QueryDeviceName(b, pid.ToString());
                    string name = q.GetDeviceName();
                    if (name.Length > 0)
                    {
                        ret = name.ToUpper(new CultureInfo(TrayServer.cultureString));
                    }
                    break;
            }
            return ret;
        }

		/// <summary>
		/// Busy-waits while con is false. con is a by-value copy, so a later change to doTheDfu
		/// doesn't end the loop. Only the thread abort in RunWithTimeout does.
		/// </summary>
		private int IdleFunction(bool con)
		{
			try
			{
			    while (!con)
			    {
			    }
			}
			catch (ThreadAbortException e)
			{
			    // In .NET Framework the runtime raises ThreadAbortException again at the end of
			    // this catch block, so the return below is not reached after an abort.
			    Logger.LogDebug("Thread aborted: " + e.Message);
			}
			
			return 0;
		}

        /// <summary>
        /// Runs F on a background thread and waits up to Timeout ms. completed is true only if the
        /// thread finished in time, in which case r already holds F's result. On timeout the thread
        /// is aborted and r keeps default(T), e.g. 0 for int.
        /// </summary>
        private T RunWithTimeout<T>(Func<T> F, int Timeout, out bool completed)
        {
            T r;
            r = default(T);
            try
            {
                Thread t = new Thread(new ThreadStart(delegate() { r = F(); }));
                t.IsBackground = true;
                t.Start();

                // mutex is held across the Join, so a second caller waits out the first caller's
                // wait before starting its own Join.
                lock (mutex)
                {
                    completed = t.Join(Timeout);
                }

                if (!completed)
                {
                    t.Abort();
                }
                Logger.LogDebug("Idle is returning " + r);
            }
            catch (Exception e)
            {
                Logger.LogError("Exception in RunWithTimeout: " + e.Message);
                completed = false;
            }
            return r;

        }

        /// <summary>
        /// Asks the device to enter graceful DFU, then polls GetGracefulDFU every 500 ms for up to
        /// timeToTurnOff (10 s). It returns false on a failed connect, a refused or failed command
        /// or timeout.
        /// </summary>
        public bool GracefulDFU(Device dev) {

            lock (threadSafeObj)
            {
                gracefulDfuDevice = dev;
                // Reset before anything runs, so a true left over from an earlier graceful DFU
                // can't count as success.
                doTheDfu = false;
                bool bRet = true;

                // Uses the BTP session already stored on dev, so BTPObjectd must have been set by
                // a BTP connect or PutMSP430IntoDFU beforehand.
                PelneZa.Commands.AsyncDevice manager = new PelneZa.Commands.AsyncDevice(dev.BTPObjectd);
                Task connectionTask = manager.Connect().ContinueWith(connectTask =>
                {
                    if (connectTask.Exception != null)
                    {
                        // smooth recovery required
                        bRet = false;
                    }
                    else
                    {
                        manager.StartGracefulDFU().ContinueWith(_task =>
                        {
                            if (_task.Exception != null || !_task.Result)
                            {
                                Logger.LogError("Failed to put device into graceful DFU mode");
                                bRet = false;
                            }
                            else
                            {
                                Logger.LogInfo("Prepare Firmware Upgrade => Done");
                                // Set before the timer starts so that the first tick sends a
                                // query.
                                receivedValueToCheckDevice = true;
                                dfuTimer = new System.Timers.Timer();
                                dfuTimer.Interval = 500;
                                // The handler closes over this manager, so every poll uses the
                                // same session.
                                dfuTimer.Elapsed += (sender, e) => dfuTimer_Elapsed(sender, e, manager);
                                dfuTimer.Start();
                                bool ret;
                                doTheDfu = false;
                                // This call takes the full timeToTurnOff, since the idle loop ends
                                // only by abort. Meanwhile the timer thread may set doTheDfu.
                                RunWithTimeout<int>(() => IdleFunction(doTheDfu), timeToTurnOff, out ret);
                                
                                // The result comes from doTheDfu, which the timer set, not from
                                // the RunWithTimeout return value.
                                if (!doTheDfu)
                                {
                                    Logger.LogError("Cannot get the device in Graceful DFU mode in 10 seconds");
                                    // Taken under tickerLock so a tick in progress finishes first.
                                    // Clearing the flag means any tick that runs afterwards
                                    // neither queries nor restarts the timer.
                                    lock (tickerLock)
                                    {
                                        receivedValueToCheckDevice = false;
                                        dfuTimer.Stop();
                                    }
                                    bRet = false;
                                }

                            }

                        }, TaskContinuationOptions.AttachedToParent).Wait();
                    }
                });
                connectionTask.Wait();
                
                return bRet;
            }
        }

		
		/// <summary>
		/// The timer is stopped while a tick runs so ticks don't overlap. The flag keeps only one
		/// GetGracefulDFU query in flight. A failed query, or the timeout in GracefulDFU, leaves
		/// the flag false, and the timer is not started again.
		/// </summary>
		private void dfuTimer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e, PelneZa.Commands.AsyncDevice asyncDevice)
		{
			
			lock (tickerLock) {
				dfuTimer.Stop();
				if (receivedValueToCheckDevice)
				{
					Logger.LogInfo("boolean value for receiveValueToCheckDevice is TRUE with hashcode: " + e.GetHashCode().ToString());
                    receivedValueToCheckDevice = false;
					// Waiting here keeps tickerLock held until the query returns, so the cleanup
					// in GracefulDFU can't run mid-query.
					asyncDevice.GetGracefulDFU().ContinueWith(t =>
					{
						// A faulted query leaves the flag false, which ends polling, and doTheDfu
						// keeps its earlier value.
						if (t.Exception != null)
						{
						}
						else
						{
                            receivedValueToCheckDevice = true;
							doTheDfu = t.Result;
						}
					}).Wait();
				}
				else
				{
					Logger.LogInfo("boolean value for receiveValueToCheckDevice is FALSE with hashcode: " + e.GetHashCode().ToString());
				}

				// Once the device reports ready, the timer stays stopped. Otherwise it restarts
				// for another 500 ms while the flag allows it.
				if (doTheDfu)
				{
                    Logger.LogInfo("Stopped dfuTimer checker for graceful DFU");
				}
				else if (receivedValueToCheckDevice)
				{
                    dfuTimer.Start();
				}
			}
			
		}

        /// <summary>
        /// FormatSerialNo
        /// </summary>
        /// <param name="ser">This device's serial number sent from the query</param>
        /// <param name="pid">The device's product ID</param>
        /// <param name="colorId">This device's color ID</param>
        /// <returns></returns>
        string FormatSerialNo(string ser, ushort pid, string colorId)
        {
            string ret = ser;
            // For pids where CouldHaveCompoundSerial holds and the serial is 10 characters, the
            // hex pid and color id are prefixed, e.g. pid 0x2000, color "1", serial "ABCDEFGHIJ"
            // gives "20001ABCDEFGHIJ". Other serials pass through unchanged, and a length other
            // than 12 only logs a warning. ser must not be null.
            if (CouldHaveCompoundSerial(pid) && ser.Length == 10)
            {
                ret = string.Format("{0}{1}{2}", pid.ToString("X"), colorId, ser);
            }
            else if (ret.Length != 12)
            {
                Logger.LogWarning(string.Format("Device serial number expected length: {0}, actual length: {1}", 12, ret.Length));
            }
            return ret;
        }

        /// <summary>
        /// Some devices preceed serial number with product ID+color ID. This function determines
        /// if the specified product ID is one of these devices.
        /// </summary>
        private bool CouldHaveCompoundSerial(ushort pid)
        {
            return (pid == 0x2000 // Pill
                || pid == 0x2100);// Pill XL
        }

           
    }
}

using System;
using System.IO;
using System.Threading;
using System.Timers;
using Newtonsoft.Json.Linq;

namespace TelriZo
{
    /// <summary>
    /// Coordinates one firmware flash at a time: FlashDevice holds the DeviceAvailabilityManager
    /// lock and the flash helpers hold singleDFULock, so a second flash waits for the first to
    /// return.
    /// </summary>
    public class DFUManager
    {
        public enum DFUStage
        {
            SingleStage,
            TwoStagePartOne,
            TwoStagePartTwo,
            TwoStageAppOnly
        }

        public event DeviceIsBackAlive OnDeviceBackAlive;

        public event DeviceNeverCameBack OnDeviceNeverBack;

        /// <summary>
        /// Upper bound in milliseconds (230 seconds) for one FlashBootedDevice run; when it runs
        /// out the flash is reported as DFUTimeout.
        /// </summary>
        private const int DFU_TIMEOUT = 230000;
        private System.Diagnostics.Stopwatch clock;
        private int percentageProgress;
        private const string vendorId = "290B";
        private DeviceAvailabilityManager devAvailMang;
        /// <summary>
        /// Clone of the device being flashed, taken before flashing starts. While it is non-null, a
        /// device found with matching identity counts as the flashed device coming back. It is
        /// cleared on success and on failure.
        /// </summary>
        private Device existingDevice;
        private bool anyDeviceInDfu;
        private ManualResetEvent dfuWaiter;
        private PelneZa.DFUProgressCb dfuProgress;
        private DfuWrapper dfuWrapper;
        private object singleDFULock = new object();
        public DFUStage CurrentDFUStage { get { return dfuStage; } }
        public const int DFU_FAILURE_PERCENTAGE = -1;
        private DFUStage dfuStage = DFUStage.SingleStage;
        private readonly string[] ADK_DFU_FILE_SUFFIXES = new string[2] { "_loader", "_fwapp" };
        /// <summary>
        /// Filled by IsValidTwoStagePackage. The two-stage and app-only methods read these paths,
        /// so that call must come first.
        /// </summary>
        private string[] ADKDfuFiles = new string[2];
        private DeviceNameRestorer deviceNameRestorer;
        private System.Timers.Timer reenumerationTimer;
        private bool isFlashingBCD;

        public bool IsFlashingBCD
        {
            get { return isFlashingBCD; }
            set { isFlashingBCD = value; }
        }
        public bool AnyDeviceInDfu
        {
            get { return anyDeviceInDfu; }
            set { anyDeviceInDfu = value; }
        }

        public DeviceAvailabilityManager DevAvailMang { get { return devAvailMang; } }
        /* Method to check if a package downloaded on this machine is a valid Two Stage DFU Firmware or
         * any of the ADK devices*/

        public bool IsValidTwoStagePackage(string packageFile)
        {
            // Derives both stage paths from the package name, e.g. "fw.dfu" becomes
            // "fw_loader.dfu" and "fw_fwapp.dfu". Every ".dfu" in the path is replaced, not only
            // the extension.
            ADKDfuFiles[0] = packageFile.Replace(".dfu", ADK_DFU_FILE_SUFFIXES[0] + ".dfu");
            ADKDfuFiles[1] = packageFile.Replace(".dfu", ADK_DFU_FILE_SUFFIXES[1] + ".dfu");

            TwoStageDFUWrapper.TwoStageDFUFileExtractor converter =
                new TwoStageDFUWrapper.TwoStageDFUFileExtractor();
            return converter.CreateTwoStageDFUFilesFromPackage(packageFile, ADKDfuFiles);
        }

        public bool DoSingleStageDFU(Device device)
        {
            Logger.LogInfo("Beginning Single stage DFU");
            dfuStage = DFUStage.SingleStage;
            return FlashDevice(device, device.DfuFile);
        }

        public bool DoTwoStageDFUPartOne(Device device)
        {
            Logger.LogInfo("Beginning two stage DFU part one");
            dfuStage = DFUStage.TwoStagePartOne;
            return FlashDevice(device, ADKDfuFiles[0]);
        }

        public bool DoTwoStageDFUPartTwo(Device device)
        {
            Logger.LogInfo("Beginning two stage DFU part two");
            dfuStage = DFUStage.TwoStagePartTwo;

            // Part two flashes the clone saved by part one, with the product id and handle the
            // device has after stage one, so the come-back match later uses that identity.
            if (this.existingDevice != null)
            {
                this.existingDevice.productId = device.productId;
                this.existingDevice.DeviceHandle = device.DeviceHandle;
                this.existingDevice.InDFU = true;
                device = this.existingDevice;
            }

            return FlashDevice(device, ADKDfuFiles[1]);
        }

        public bool DoTwoStageDFUAppOnly(Device device)
        {
            Logger.LogInfo("Beginning two stage DFU app only");
            dfuStage = DFUStage.TwoStageAppOnly;
            return FlashDevice(device, ADKDfuFiles[1]);
        }


        /// <summary>
        /// Helper function, to Check Given PID as input, is a DFU PID
        /// </summary>
        /// <param name="pid"> input UInt16 value </param>
        /// <returns> true if valid DFU Pid, else false</returns>
        public static bool IsDFUPID(uint pid)
        {
            // True for any PID that is not a multiple of 16, e.g. 0x0A41 gives true and 0x0A40
            // gives false.
            return System.Convert.ToBoolean(pid % 16);
        }

        /// <summary>
        /// Helper function, to Check Given PID in string as input, is a DFU PID
        /// </summary>
        /// <param name="spid"> input string value </param>
        /// <returns> true if valid DFU Pid, else false</returns>
        public static bool IsDFUPID(string spid)
        {
            // Parses the string as hex, e.g. "0A41" becomes 0x0A41. It throws on non-hex text or
            // on values above 0xFFFF.
            UInt16 pid = System.Convert.ToUInt16(spid, 16);
            return IsDFUPID((uint)pid);
        }

        /// <summary>
        /// helper fumction to check if DFU PID is PID6 DFU
        /// </summary>
        /// <param name="pid">string DFU PID</param>
        /// <returns>TRUE if PID6 DFU</returns>
        public static bool IsDFUPID6(uint pid)
        {
            // True when bits 1 and 2 are both set, e.g. 6, 7, 14 and 15 give true and 4 gives
            // false.
            return ((pid & 6) == 6);
        }

        /// <summary>
        /// helper fumction to check if DFU PID is PID6 DFU
        /// </summary>
        /// <param name="pid">string DFU PID</param>
        /// <returns>TRUE if PID6 DFU</returns>
        public static bool IsDFUPID6(string spid)
        {
            // This overload parses the string as decimal, unlike the string IsDFUPID, which parses
            // hex.
            return IsDFUPID6((uint)System.Convert.ToUInt16(spid));
        }

        #region Public Properties

        /// <summary>
        /// Returns bool whether any device found in dfu,
        /// a optimized property to notify UI/inform outside of a thread
        /// </summary>
        public bool DeviceExistInDfu
        {
            get
            {
                return anyDeviceInDfu;
            }

        }

        /// <summary>
        /// Returns the DFU Percentage Progress
        /// </summary>
        public int Percentage
        {
            get { return percentageProgress; }
            set { percentageProgress = value; }
        }


        #endregion

        /// <summary>
        /// DFU Manager Constructor
        /// </summary>
        /// <param name="devAvMng">DevAvailMang that DFUManager must work with</param>
        public DFUManager(DeviceAvailabilityManager devAvMng)
        {
            this.devAvailMang = devAvMng;
            // Every HID arrival is checked against existingDevice, and that is how a finished
            // flash is detected.
            this.devAvailMang.onFoundHidDevice += new HIDDeviceDiscovered(devAvailMang_onFoundHidDevice);
            anyDeviceInDfu = false;
            clock = new System.Diagnostics.Stopwatch();
            reenumerationTimer = new System.Timers.Timer();
            reenumerationTimer.Elapsed += reenumerationTimer_Elapsed;
            dfuProgress = new PelneZa.DFUProgressCb(DfuProgressCallback);
            dfuWrapper = new DfuWrapper();
            deviceNameRestorer = new DeviceNameRestorer(devAvMng);
        }

        void devAvailMang_onFoundHidDevice(Device device)
        {
            /**
             * Main callback of the DevAvailMang onFoundHIDDevice. It posts to the backend when DFU is completed,
             * for completeness we do it here, instead of releasing it as a separate event.
             * */
            if (this.existingDevice != null)
            {
                Logger.LogDebug("In devAvailMang_onFoundHidDevice post DFU");
                // With a serial on both sides, serial, vendor id and HID product id must all
                // match. If the saved device had no serial, vendor id and product id alone decide.
                // An arriving device with no serial is never matched.
                if (device.deviceSerial != null)
                {
                    if (this.existingDevice.deviceSerial != null)
                    {
                        if (this.existingDevice.deviceSerial == device.deviceSerial &&
                                this.existingDevice.vendorId == device.vendorId &&
                                this.existingDevice.GetHIDProductId() == device.productId)
                        {
                            this.deviceNameRestorer.Restore(device.deviceSerial); // restore user device name(if changed)
                            Logger.LogInfo("*** Device came back alive ***");
                            device.InDFU = false;
                            device.RecoveryDFU = this.existingDevice.RecoveryDFU;
                            if (device.LatestFirmware == null)
                            {
                                device.LatestFirmware = this.existingDevice.LatestFirmware;
                            }
                            anyDeviceInDfu = false;
                            //Make sure re-enumeration timer will be stopped
                            reenumerationTimer.Stop();
                            if (OnDeviceBackAlive != null)
                            {
                                OnDeviceBackAlive(device);
                            }
                            // Cleared after the event handlers run, so handlers still see a
                            // pending flash.
                            this.existingDevice = null;
                        }
                    }
                    else
                    {
                        if (this.existingDevice.vendorId == device.vendorId &&
                                this.existingDevice.GetHIDProductId() == device.productId)
                        {
                            Logger.LogInfo("*** Device came back alive ***");
                            device.InDFU = false;
                            device.RecoveryDFU = this.existingDevice.RecoveryDFU;
                            if (device.LatestFirmware == null)
                            {
                                device.LatestFirmware = this.existingDevice.LatestFirmware;
                            }
                            anyDeviceInDfu = false;
                            //Make sure re-enumeration timer will be stopped
                            reenumerationTimer.Stop();
                            if (OnDeviceBackAlive != null)
                            {
                                OnDeviceBackAlive(device);
                            }
                            this.existingDevice = null;
                        }
                    }
                }
            }
        }

        /**
        * Method to report any DFU failures*/

        public void StopDfuAndReport(UpdateFailure.FailureReason reason)
        {
            Logger.LogInfo("DFUManager reporting failure " + reason);
            reenumerationTimer.Stop();
            // Runs from the timer thread and the DFU callback as well, and reads existingDevice
            // before clearing it. A second call after the first therefore passes null to the
            // event.
            this.devAvailMang.RemovedCached(this.existingDevice);
            this.devAvailMang.IsFlashing = false;
            this.devAvailMang.RemoveFromDFUQueue();
            anyDeviceInDfu = false;
            if (OnDeviceNeverBack != null)
            {
                OnDeviceNeverBack(this.existingDevice, clock.ElapsedMilliseconds / 1000, reason);
            }
            this.existingDevice = null;
        }

        /// <summary>
        /// Requires existingDevice to be set. If no matching device arrives before the interval
        /// ends, the flash is reported as ReenumerationTimeout.
        /// </summary>
        private void SetReenumerationTimerTimeoutAndStart()
        {
            ushort devicePID = Convert.ToUInt16(this.existingDevice.GetHIDProductId());
            switch (devicePID)
            {
                // PID 512 gets 90 seconds and every other PID gets 30.
                case 512:
                    // this device's re-enumeration takes an additional 60 seconds
                    reenumerationTimer.Interval = (30 + 60) * 1000;
                    break;
                default:
                    // Allow an additional 30 seconds or so reboot time
                    reenumerationTimer.Interval = 30 * 1000;
                    break;
            }
            // The timer keeps AutoReset true, so it fires again after each interval until it is
            // stopped on come-back or on failure.
            reenumerationTimer.Start();
        }

        private void reenumerationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A tick already under way when the device came back, or when a failure was reported,
            // finds the timer stopped and reports nothing.
            if (reenumerationTimer.Enabled)
            {
                StopDfuAndReport(UpdateFailure.FailureReason.ReenumerationTimeout);
            }
        }

        /// <summary>
        /// Function to Flash a passed device
        /// </summary>
        /// <param name="device">Device to be flashed </param>
        /// <param name="fileName"> path to DFU file</param>
        /// <returns>TRUE in success, FALSE in failure</returns>
        public bool FlashDevice(Device device, string fileName)
        {
            // lock the DeviceAvailabilityManager, so that any other device removal event
            // will be handled later, we lock the device avaialbility manager since it
            // owns a lot of methodst thta could be harmful in multithreaded enviroment
            lock (devAvailMang)
            {
                bool flashedSuccessfully = false;
                // Returns false without any reporting when the file is missing or the device is
                // null.
                if (NetSafe.FileExists(fileName))
                {
                    if (device != null)
                    {
                        // give some rest
                        System.Threading.Thread.Sleep(1000);
                        clock.Reset();
                        clock.Start();

                        // HARDFIX for two-stage, as the progress starts orev at the end of 1st Stage
                        if (dfuStage != DFUStage.TwoStagePartTwo)
                        {
                            SetPercentageProgress(0);
                        }

                        anyDeviceInDfu = true;
                        // Fix: Save old DFU state
                        device.RecoveryDFU = device.InDFU;

                        // Update 2.4.0 - Creating copy of device, so that we can update CachedDevices
                        // after our posting of response upon DFU completion
                        this.existingDevice = (Device)device.Clone();

                        // create DFU in progress registry key
                        this.SetDFURegistryKey(true);

                        // if the device is already in DFU, we proceed with Recovery UpdateStatus request,
                        // and download.zip mechanism
                        if (device.InDFU)
                        {
                            flashedSuccessfully = ForceDFUFlash(fileName, device);
                        }
                        // if the device is not in DFU mode, we start downloads, where system is only told
                        // to send us data when update is approved, before that we always do a status update
                        else
                        {
                            flashedSuccessfully = DFUFlash(fileName, device);
                        }

                        // delete DFU in progress registry key
                        this.SetDFURegistryKey(false);

                        // reset any changes done for retail DFU scenario
                        NetSafe.DeleteFile(fileName);

                        if (dfuStage == DFUStage.TwoStagePartTwo)
                        {
                            // reset any changes done for 2 separate files in the package
                            NetSafe.DeleteFile(fileName.Replace(ADK_DFU_FILE_SUFFIXES[1], ""));
                        }
                    }
                    else
                    {
                        Logger.LogError("FlashDevice: device is null");
                    }
                }
                else
                {
                    Logger.LogError("FlashDevice: DFU file does not exist");
                }
                return flashedSuccessfully;
            }
        }

        /// <summary>
        /// Private function to do DFU, based on device already in DFU mode
        /// </summary>
        /// <param name="file">path to DFU file</param>
        /// <param name="device">device to be flashed</param>
        /// <returns>TRUE if success, FALSE in failure</returns>
        private bool ForceDFUFlash(string file, Device device)
        {
            lock (this.singleDFULock)
            {
                bool flashedSuccesfully;
                bool flashCompletedInTime = false;

                ThreadSafety tt = new ThreadSafety();
                // Runs the flash with the DFU_TIMEOUT limit. flashCompletedInTime false means it
                // did not finish in time.
                flashedSuccesfully = tt.RunWithTimeout<bool>(() => FlashBootedDevice(file, device), DFU_TIMEOUT, out flashCompletedInTime);
                if (!flashCompletedInTime)
                {
                    // DFU Failed Due to Time out of DFU
                    SetPercentageProgress(DFU_FAILURE_PERCENTAGE);
                    flashedSuccesfully = false;
                    StopDfuAndReport(UpdateFailure.FailureReason.DFUTimeout);
                }

                clock.Stop();

                // HARDFIX for two-stage, as the progress starts orev at the end of 1st Stage
                if (dfuStage == DFUStage.TwoStagePartTwo)
                {
                    // Only the final two-stage part calls DFUFinished, so part one leaves the
                    // manager in its flashing state.
                    devAvailMang.DFUFinished();
                }

                return flashedSuccesfully;
            }
        }

        /// <summary>
        /// Private function to flash a device, where additional step where we put it into DFU
        /// using HID, and then call the dfu API
        /// </summary>
        /// <param name="file">path to dfu file</param>
        /// <param name="device">device to be flashed</param>
        /// <returns>TRUE if success, FALSE if failure</returns>
        private bool DFUFlash(string file, Device device)
        {
            lock (this.singleDFULock)
            {
                bool flashedSuccesfully = false;
                bool bt = Device.IsDeviceBTP(device.productId);
                DeviceType devT = new DeviceType(device);
                
                Logger.LogInfo("Checking BTP/BCD version on device: " + device.GetDeviceBTPVersion);
                
                // Only BTP devices other than STUDIO_WIRELESS are asked to enter DFU first. If
                // that fails, the flash still goes ahead.
                if (devT.WhatDevice(device.productId) != DeviceType.Devices.STUDIO_WIRELESS && device.BTPVersionSupportsGracefulDFU() && bt)
                {
                    Logger.LogInfo("Device BTP version is greater than 1.0.2, trying to gracefully put into DFU mode");
                    if (!devAvailMang.GracefulDfu(device))
                        Logger.LogWarning("Unable to put device into graceful DFU.");
                }
                if (devT.WhatDevice(device.productId) == DeviceType.Devices.STUDIO_WIRELESS)  // TM5 studio wireless needs time for PutMSPtoDfu to finish
                {
                    if (devAvailMang.PutMSPtoDfu(device) == null)
                    {
                        Logger.LogError("PutMSPtoDFU failed");
                        SetPercentageProgress(DFU_FAILURE_PERCENTAGE);
                        clock.Stop();
                        StopDfuAndReport(UpdateFailure.FailureReason.PWPutMSPtoDFUFailed);
                        return false;
                    }
                    // A STUDIO_WIRELESS device re-enumerates in DFU with a new handle. A zero
                    // handle after the wait means it never appeared.
                    devAvailMang.WaitForPixieHandle();
                    device.DeviceHandle = devAvailMang.PixieHandle;
                    if (device.DeviceHandle == IntPtr.Zero)
                    {
                        Logger.LogError("Wait for Pixie Wireless DFU device handle timed out.");
                        SetPercentageProgress(DFU_FAILURE_PERCENTAGE);
                        clock.Stop();
                        StopDfuAndReport(UpdateFailure.FailureReason.PWHandleTimeout);
                        return false;
                    }
                } 
                // Every non-BTP device takes the BCD path and returns here without the DFU timeout
                // or the come-back timer.
                if (!bt) // we should be checking for BCD PID
                {
                    Logger.LogInfo("Calling TransferFirmware on BCD device ...");
                    flashedSuccesfully = false;
                    try
                    {
                        /** BCD Specific code, note that only AU Power Go (B0 Star Wars) offers reverse DFU and battery level packets on update notification.
                         * Hence we must disable battery level checking for AU Power Go. */
                        Logger.LogDebug("Removing battery check for BCD device");
                        device.RemoveBatteryChecking();

                        anyDeviceInDfu = true;

                        IsFlashingBCD = true;
                        // BCD DFU uses a object/callbacks as opposed to DFUP_Lib(APIs)
                        // transfer firmware only accepts file path of the binary(extracted)
                        String path = BixHidWin.UnzipFwPathforBCD(file);
                        if (null == path)
                        {
                            Logger.LogError("*** Unable to unzip FW file! ***");
                            IsFlashingBCD = false;
                            SetPercentageProgress(DFU_FAILURE_PERCENTAGE);
                            clock.Stop();
                            StopDfuAndReport(UpdateFailure.FailureReason.PackageInvalid);
                            return false;
                        }
                        flashedSuccesfully = device.BCDObjectd.TransferFirmware(this.devAvailMang, path);
                        if (!flashedSuccesfully)
                        {
                            anyDeviceInDfu = false;         // Update 2.4.0 - to stop Auto dispose
                            // Sends a -1 update notification, so the failure is reported through
                            // the BCD notification path.
                            device.BCDObjectd.BCDNotificationCallback(BixHidWin.notification_e.NOTIF_FW_UPDATE_NOTIFICATION,
                                -1);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(e.Message);
                        IsFlashingBCD = false;
                        SetPercentageProgress(DFU_FAILURE_PERCENTAGE);
                        clock.Stop();
                        StopDfuAndReport(UpdateFailure.FailureReason.DFUDownloadingFailed);
                    }
                    return flashedSuccesfully;
                }

                // end BCD specific code

                // asynchronos function call so that we can detemine if flashbootedDevice is called
                deviceNameRestorer.Add(device);
                bool flashCompletedInTime = false;
                ThreadSafety tt = new ThreadSafety();
                if (bt)
                {
                    flashedSuccesfully = tt.RunWithTimeout<bool>(() => FlashBootedDevice(file, device), DFU_TIMEOUT, out flashCompletedInTime);
                }
                // bt is always true when this point is reached, so flashCompletedInTime reflects
                // the timed run.
                if (!flashCompletedInTime)
                {
                    // DFU Failed Due to Time out of DFU
                    SetPercentageProgress(DFU_FAILURE_PERCENTAGE);
                    flashedSuccesfully = false;
                    StopDfuAndReport(UpdateFailure.FailureReason.DFUTimeout);
                }
                clock.Stop();

                return flashedSuccesfully;
            }
        }

        /// <summary>
        /// Function to update the Device DFU Progress based on DFU Stage
        /// </summary>
        /// <param name="latestValue">Latest/Native Percentage to be updated</param>
        private void SetPercentageProgress(int latestValue)
        {
            // -1 overrides every stage, and FlashBootedDevice checks for it to decide success.
            if (latestValue == DFU_FAILURE_PERCENTAGE)
            {
                // Update failure at any point or in any stage, is DFU Failure
                percentageProgress = latestValue;
            }
            else
            {
                // For two stage DFU, first phase will be till 50% and second reminder
                // 0 - 50 - part one, 50 -100, part two where change in dfu state is end of
                // part one, hence setting progrss to 50% in case of 2-stage

                switch (dfuStage)
                {
                    //In either Single Stage DFU, or on package for ADK device, to move devices to
                    // two stage DFU, display native percentage
                    case DFUStage.SingleStage:
                    case DFUStage.TwoStageAppOnly:
                        percentageProgress = latestValue;
                        break;
                    case DFUStage.TwoStagePartOne:
                        // Update progress only till 50%
                        percentageProgress = (int)(latestValue / 2f);
                        break;
                    case DFUStage.TwoStagePartTwo:
                        // Hardfix used for TWo stage, to avoid showing till 50% 
                        // at change of DFU state, we get 50% at onset part two, hence
                        // we check for it, whril downlaoding we get only 100%
                        if (latestValue == 100)
                        {
                            percentageProgress = 100;
                        }
                        else
                        {
                            //we are at 50 % but want to edit from 0 to 50, i.e 50 does currval /200 + 50
                            if (!(percentageProgress == 100 && latestValue == 0)) // HARDFIX for 2-Stage displaying 0% A :-(((
                            {
                                percentageProgress = (int)(50 + (latestValue / 2f));
                            }
                            else
                            {
                                percentageProgress = 0;
                            }

                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Underlying function that actually actually calls the DFU APIs, i.e backend function 
        /// </summary>
        /// <param name="fileName">DFU file path</param>
        /// <param name="dev">Device to flashed</param>
        /// <returns>TRUE if success, FALSE in failure</returns>
        private bool FlashBootedDevice(string fileName, Device dev)
        {
            try
            {
                Logger.LogInfo("Trying to flash...");
                // Note DFU lib requires this to be IntPtr, On top of this the vendor ID is already
                // listed in the attributes so it passes.
                if (dev.DeviceHandle == IntPtr.Zero)
                {
                    Logger.LogError("Invalid device handle, aborting flash");
                    return false;
                }

                // give it a rest
                System.Threading.Thread.Sleep(2000);

                // force a GC 
                GC.Collect();

                Logger.LogDebug("DFU Starting");
                /* Below function is asynchronos, we wait using ManualResetEvent */
                if (dfuWaiter != null)
                    dfuWaiter.Dispose();
                dfuWaiter = new ManualResetEvent(false);
                if (this.dfuWrapper.Start(dev.DeviceHandle, fileName, dfuProgress))
                {
                    dfuWaiter.WaitOne();
                }
                else
                {
                    SetPercentageProgress(DFU_FAILURE_PERCENTAGE);
                    StopDfuAndReport(UpdateFailure.FailureReason.DFUPreparingFailed);
                }
                Logger.LogDebug("DFU Finished");
                // Success means no failure event arrived and the update started.
                return (percentageProgress != DFU_FAILURE_PERCENTAGE);
            }
            catch (Exception e)
            {
                Logger.LogError("Exception in FlashBootedDevice: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns the elapsed DFU time in seconds
        /// </summary>
        public int ElapsedTime
        {
            get { return (int)clock.Elapsed.TotalSeconds; }
        }

        //Cllback from DFU Wrapper
        public void DfuProgressCallback(IntPtr deviceHandle, PelneZa.DFUEvent dfuEvent, float percentageComplete)
        {
            switch (dfuEvent)
            {
                case PelneZa.DFUEvent.ErrorFinalizing:
                    //DFU failed
                    Logger.LogError("DFU Error Finalizing. Reporting DFU as successful to user but as DFUFinalizingFailed to backend");
                    // The display shows 100 while the service receives DFUFinalizingFailed.
                    SetPercentageProgress(100);
                    dfuWaiter.Set();
                    StopDfuAndReport(UpdateFailure.FailureReason.DFUFinalizingFailed);
                    break;
                case PelneZa.DFUEvent.ErrorDownloading:
                    //DFU failed
                    Logger.LogError("DFU Error Downloading");
                    SetPercentageProgress(DFU_FAILURE_PERCENTAGE);
                    dfuWaiter.Set();
                    StopDfuAndReport(UpdateFailure.FailureReason.DFUDownloadingFailed);
                    break;
                case PelneZa.DFUEvent.ErrorPreparing:
                    //DFU failed
                    Logger.LogError("DFU Error Preparing");
                    SetPercentageProgress(DFU_FAILURE_PERCENTAGE);
                    dfuWaiter.Set();
                    StopDfuAndReport(UpdateFailure.FailureReason.DFUPreparingFailed);
                    break;

                case PelneZa.DFUEvent.Preparing:
                    Logger.LogDebug("DfuEvent is preparing");
                    SetPercentageProgress(0);
                    break;
                case PelneZa.DFUEvent.Downloading:

                    if ((percentageProgress - percentageComplete) != 0)
                    {
                        Logger.LogDebug("DfuEvent is downloading: " + percentageComplete.ToString("0") + "% complete");
                    }
                    SetPercentageProgress((int)percentageComplete);
                    break;
                case PelneZa.DFUEvent.Finalizing:
                    Logger.LogDebug("DfuEvent is finalizing");
                    SetPercentageProgress(100);
                    break;
                case PelneZa.DFUEvent.Completed:
                    Logger.LogDebug("DfuEvent is completed");
                    {
                        // After stage one the device goes on to stage two, so the come-back timer
                        // starts only after a final stage.
                        if (dfuStage != DFUStage.TwoStagePartOne)
                        {
                            // Resets the display and starts waiting for the device to
                            // re-enumerate.
                            SetPercentageProgress(0); // refixes the displayed 100% result B-(
                            SetReenumerationTimerTimeoutAndStart();
                        }

                        dfuWaiter.Set();
                    }
                    break;
            }

        }

        /// <summary>
        /// Posts that the DFU is about to start, this also check if device is on latest
        /// or if a DFU is needed
        /// </summary>
        /// <returns>JObject JSON response format</returns>
        public static JObject DfuUpdateStartPost(Device device, bool recovery)
        {
            Logger.LogInfo("In DfuUpdateStartPost");
            // get the Device BTP Version and Eesourcr ID 
            string request = @"{ ";

            SystemInformationAnalys sys = new SystemInformationAnalys();
            request += sys.SystemInfoJsonFormat();

            // update device serial to appropriate field as needed
            if (recovery)
            {
                // Values are joined into the JSON text without escaping, so a quote inside any
                // value breaks the request.
                request += ", \"product_id\": \"" + device.productId +
                    "\", \"token_app\": \"" + UniqueId.AppToken() +
                    "\" ,\"dfu_recovery\": \"" + Convert.ToUInt16(recovery) + "\" }";
            }
            else
            {
                request += ", \"device_serial\": \"" + device.deviceSerial +
                    "\" ,\"token_device\": \"" + device.GetToken() +
                    "\" ,\"dfu_recovery\": \"" + Convert.ToUInt16(recovery) + "\" }";
            }

            /* Pass in the data you want to post to the webservice, as a string, using JSON serialization here.
            * The constructor automatically handles reading in the config file.*/
            ZentatroHttpPostImpl bs = new ZentatroHttpPostImpl();
            JObject result = new JObject();

            Logger.LogDebug("Right before try catch for sending the request");
            try
            {
                Logger.LogInfo("DfuUpdateStartPost request with: " + request);
                result = bs.GetResponseJSON(HttpRequestType.UpdateStarted, request, device.deviceSerial, ZentatroContentType.JsonFormat);
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
            }

            // On an exception the result is an empty JObject, not null.
            return result;
        }

        /**
         * Application is registering an key to let itself know, that (if crash happens) a device
         * may be in DFU mode. It will check this key on the next attempt to start the app and
         * if this key is not null, device will be checked for DFU product id and reported to
         * server as a failure
         */
        private void SetDFURegistryKey(bool create)
        {
            // Combine gives "Software\Zentatro\TelriZo\DFUInProgress" under HKCU.
            String regSubKey = System.IO.Path.Combine("Software\\Zentatro\\TelriZo", "DFUInProgress");

            if (create)
            {
                try
                {
                    Microsoft.Win32.Registry.CurrentUser.CreateSubKey(regSubKey).Close();
                }
                catch (Exception e)
                {
                    Logger.LogError("Unable to create DFU registry key: " + e.Message);
                }
            }
            else
            {
                try
                {
                    // Throws, and the error is logged, when the key is absent.
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(regSubKey);
                }
                catch (Exception e)
                {
                    Logger.LogError("Unable to delete DFU registry key: " + e.Message);
                }
            }
        }
    }
}

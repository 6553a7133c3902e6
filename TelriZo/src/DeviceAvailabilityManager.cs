/*
 * Tracks the vendor's devices through the PelneZa native detection callback and keeps two lists in
 * step: currentDevices holds devices whose handshake succeeded, and cachedDevices is the copy
 * published to listeners and JSON callers. startScanning registers the callback and, after a DFU,
 * enumerates what is already attached. Each connected device is queued in hidQueue, drained by
 * MakeConnectionWithHIDDevice, handshaken under a lock on the scanner by CallBTPCommand, merged
 * into the cache by RefreshCachedDevices and then checked for firmware over HTTP. Devices seen in
 * DFU mode take a separate path that fetches a recovery image instead. SetDfuManager must be
 * called before detection events arrive, because the callback and queue code read
 * internalDfuManager directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using HybridDSP.Net.HTTP;
using TelriZo;
using AppLimit.NetSparkle;
using Newtonsoft.Json;

using PelneZa.Commands;

namespace TelriZo
{
    public class DeviceAvailabilityManager
    {
        /// <summary>
        /// Devices that passed a handshake. Disconnects and renames remove entries from this list,
        /// and RefreshCachedDevices copies new entries from it into cachedDevices.
        /// </summary>
        private List<Device> currentDevices = new List<Device>() { };
        /// <summary>
        /// Published device list. It is handed by ref to OnUpdateCache, passed to DiscoveredDevices
        /// and serialized by the JSON methods. updateCachedDevices and the removal methods lock it.
        /// </summary>
        private List<Device> cachedDevices = new List<Device>() { };
        /// <summary>
        /// Holds at most one DFU device. HandleConnectedDFUDevices returns early while it has an
        /// entry, so a non-empty queue stops a second recovery download from starting.
        /// </summary>
        private List<Device> dfuQueue;
        /// <summary>
        /// FIFO of connected devices waiting for a handshake. The detection callback and
        /// GetConnectedDevices add to the end, and MakeConnectionWithHIDDevice takes from index 0.
        /// </summary>
        private List<Device> hidQueue;
        private DownloadManager dlManager;

        private ApplicationUpgrade appUpgrade;

        /// <summary>
        /// While true, connect events for any product ID are sent to the DFU branch of the
        /// detection callback, except when the DFU manager reports a BCD flash.
        /// </summary>
        private bool isFlashing;
        private DFUManager internalDfuManager;
        private Device devInDfu;
        public DeviceScanner scanner;
        private DeviceDetected DeviceDetectedCallback;
        private DeviceNotDetected DeviceNotDetectedCallback;

        // Update cache event provides callback for cached device list manipulations
        public event UpdateCachedDevices OnUpdateCache;

        public event DFUDeviceDiscovered OnDFUDeviceDiscovered;
        public event AvailableDevicesFound DiscoveredDevices;
        public event HIDDeviceDiscovered onFoundHidDevice;

        /// <summary>
        /// Held in a field so the delegate stays reachable and is not garbage collected while
        /// native code can still call it.
        /// </summary>
        private PelneZa.DeviceDetectionCb deviceDetection;

        public IntPtr PixieHandle { get; private set; }
        /// <summary>
        /// Non-null only while WaitForPixieHandle is blocking. The detection callback uses this to
        /// decide whether a product 0x201 connect should release the wait.
        /// </summary>
        private ManualResetEvent pixieWaiter = null;
        /// <summary>
        /// 30000 ms, so a pixie wait gives up after 30 seconds.
        /// </summary>
        private const int HANDLE_WAIT_TIMEOUT_MILLISEC = 30000;

        private object usbThreadLock = new object();

        /// <summary>
        /// Only stores the callbacks and creates the scanner for the given vid. No detection
        /// happens until startScanning, and the DFU and download managers are attached later
        /// through their setters.
        /// </summary>
        public DeviceAvailabilityManager(string vid, DeviceDetected deviceDetectedCallback, DeviceNotDetected deviceNotDetectedCallback, ApplicationUpgrade appUpdate)
        {
            appUpgrade = appUpdate;
            DeviceDetectedCallback = deviceDetectedCallback;
            DeviceNotDetectedCallback = deviceNotDetectedCallback;
            lockJson = new object();
            isFlashing = false;
            hidQueue = new List<Device>();
            dfuQueue = new List<Device>();
            scanner = new DeviceScannerImpl(vid);
        }

        /// <summary>
        /// Native detection callback. connectionEvent 0 means connected and any other value means
        /// disconnected. The device description is read first so both branches can log and route by
        /// product ID.
        /// </summary>
        private void PelneZa_DeviceDetection(IntPtr context, IntPtr deviceHandle, int connectionEvent)
        {
            PelneZa.BCDeviceData BTPDetails = new PelneZa.BCDeviceData();
            PelneZa.PelneZa.GetDeviceDescription(deviceHandle, ref BTPDetails);

                if (connectionEvent == 0)
                {
                    Logger.LogDebug(String.Format(">> Device Connected: Handle = {0}, PID = {1}", deviceHandle.ToString("X"), BTPDetails.ProductId.ToString("X")));
                }
                else
                {
                    Logger.LogDebug(String.Format(">> Device Disconnected: Handle = {0}, PID = {1}", deviceHandle.ToString("X"), BTPDetails.ProductId.ToString("X")));
                    // Disconnects are removed from the cache before the DFU check, so a device
                    // leaves the lists whether or not it was in DFU mode.
                    RemoveDeviceFromCache(deviceHandle);
                }

                // DFU branch: the product ID is a DFU one, or a flash is in progress, and no BCD
                // flash is running. During a BCD flash the reconnecting device takes the normal
                // branch below and is handshaken again. Disconnects need no further work in this
                // branch.
                if ((DFUManager.IsDFUPID(BTPDetails.ProductId) || isFlashing) && !internalDfuManager.IsFlashingBCD)
                {
                    if (connectionEvent == 0)
                    {
                        // A DFU6 product that appears while stage one of a two-stage DFU is active
                        // is the device returning for stage two. Part two runs on a worker task so
                        // the native callback returns quickly.
                        if (DFUManager.IsDFUPID6(BTPDetails.ProductId) && internalDfuManager.CurrentDFUStage == DFUManager.DFUStage.TwoStagePartOne)
                        {
                            Device dev = new Device();
                            dev.DeviceHandle = deviceHandle;
                            dev.DeviceContext = context;
                            dev.productId = BTPDetails.ProductId.ToString();
                            dev.vendorId = BTPDetails.VendorId.ToString();
                            dev.DevicePath = dev.DeviceHandle.ToString("X");
                            dev.InDFU = true;

                            Task.Factory.StartNew(() =>
                            {
                                internalDfuManager.DoTwoStageDFUPartTwo(dev);
                            });
                        }
                        else if (BTPDetails.ProductId == 0x201 && pixieWaiter != null) // Occurs on F1 2-stage DFU
                        {
                                // Stores the handle before ClearPixieWaiter, so the thread woken
                                // in WaitForPixieHandle sees a non-zero PixieHandle.
                                PixieHandle = deviceHandle;
                                ClearPixieWaiter();
                        }
                        else
                        {
                            // Any other DFU connect goes through the recovery-image path, which
                            // ignores repeats while a DFU device is already being handled.
                            HandleConnectedDFUDevices();
                        }
                    }
                }
                else
                {
                    if (connectionEvent == 0)
                    {
                        // Normal connect: triggers an application update check, queues the device,
                        // then drains the queue. The queue holds devices whose handshake has not
                        // run yet.
                        appUpgrade.CheckForUpdate();
                        Device dev = new Device();
                        dev.DeviceHandle = deviceHandle;
                        dev.DeviceContext = context;
                        dev.productId = BTPDetails.ProductId.ToString();
                        dev.vendorId = BTPDetails.VendorId.ToString();
                        dev.DevicePath = dev.DeviceHandle.ToString("X");
                        hidQueue.Add(dev);
                        Logger.LogDebug(String.Format("{0} added to hidQueue, count is {1}", dev.DeviceHandle.ToString("X"), hidQueue.Count));
                        MakeConnectionWithHIDDevice();
                    }
                }
        }
        

        //For lose BTP connection
        private void RemoveDeviceFromCache(IntPtr deviceHandle)
        {
            bool wasUpdated = false;

            try
            {
                lock (currentDevices)
                {
                    lock (cachedDevices)
                    {
                        // Iterates a snapshot, because Remove on the live list would break the
                        // enumerator.
                        foreach (Device dev in currentDevices.ToList())
                        {
                            if (dev.DeviceHandle == deviceHandle)
                            {
                                dev.RemoveBatteryChecking();
                                Logger.LogDebug("Removing " + dev.deviceName + " from currentDevices");
                                currentDevices.Remove(dev);
                                if (cachedDevices.Contains(dev))
                                {
                                    Logger.LogInfo("!!! Removing the device battery checking, cause the device is removed !!!");
                                    Logger.LogDebug("Removing " + dev.deviceName + " from (cached) devices");
                                    cachedDevices.Remove(dev);
                                    wasUpdated = true;

                                    // BTP devices are closed through a new AsyncDevice wrapper
                                    // around their BTP object. All other devices are disconnected
                                    // through the scanner under its lock.
                                    if (Device.IsDeviceBTP(dev.productId))
                                    {
                                        AsyncDevice btpDev = new AsyncDevice(dev.BTPObjectd);
                                        btpDev.Close();
                                    }
                                    else
                                    {
                                        DisconnectBCDdevice(dev);
                                    }
                                }
                            }
                        }
                    }
                }

                // These counts are read after both locks have been released.
                Logger.LogDebug("Cached devices count is now " + cachedDevices.Count);

                // remove device from cache and repopulate
                if (cachedDevices.Count == 0)
                {
                    // An empty cache always fires OnUpdateCache, so listeners receive the empty
                    // list even when no matching handle was found.
                    wasUpdated = true;
                    if (DeviceNotDetectedCallback != null)
                    { 
                        DeviceNotDetectedCallback();
                    }
                }
                else
                {
                    // With devices left, DiscoveredDevices is re-fired with the remainder unless a
                    // device is in DFU.
                    if (!internalDfuManager.DeviceExistInDfu)
                    {
                        if (DiscoveredDevices != null)
                        {
                            DiscoveredDevices(cachedDevices);
                        }
                    }

                }

                if (wasUpdated)
                {
                    Logger.LogDebug("Firing UpdateCache event");
                    if (OnUpdateCache != null)
                    {
                        // Passed by ref, so a handler may assign a different list object to
                        // cachedDevices.
                        OnUpdateCache(ref cachedDevices);
                    }
                }

            }
            catch(Exception ex)
            {
                // Every failure here is logged and swallowed, so a disconnect never throws back
                // into the native callback.
                Logger.LogError("Exception in RemoveDeviceFromCache: " + ex.Message);
            }
        }

        public void SetDownloadManager(DownloadManager downloadManager)
        {
            dlManager = downloadManager;
        }

        /// <summary>
        /// Returns downloadmanager
        /// </summary>
        /// <returns></returns>
        public DownloadManager GetDownloadManager()
        {
            return dlManager;
        }

        public Device DeviceInDfu { get { return devInDfu; } set { devInDfu = value; } }

        /// <summary>
        /// Removes a known head without a handshake. Otherwise, when no plain flash is running (or
        /// a BCD flash is), it drains the whole queue under lock(this). When a plain flash is
        /// running, queued devices wait for a later call. One call handles every queued device, so
        /// later calls often find few or none.
        /// </summary>
        public void MakeConnectionWithHIDDevice(bool postDfu = false)
        {
            Logger.LogInfo(String.Format("currentDevices.Count: {0} cachedDevices.Count: {1} internalDfuManager.IsFlashingBCD: {2}", currentDevices.Count, cachedDevices.Count, internalDfuManager.IsFlashingBCD));
            // If the head of the queue is a device already known (its handle is in currentDevices,
            // which holds every cached device) and no BCD flash is running, it is dropped without a
            // second handshake.
            if (currentDevices.Exists(d => d.DeviceHandle == hidQueue[0].DeviceHandle) && !internalDfuManager.IsFlashingBCD)
            {
                hidQueue.RemoveAt(0);
            }
            else if (isFlashing == false || internalDfuManager.IsFlashingBCD)
            {
                Logger.LogDebug("In MakeConnectionWithHIDDevice before lock");
                lock (this)
                {
                    while (hidQueue.Count > 0)
                    {
                        Device dev = hidQueue[0];
                        hidQueue.RemoveAt(0);
                        Logger.LogDebug(String.Format("{0} removed (RemoveAt(0)) from hidQueue , count is {1}", dev.DeviceHandle.ToString("X"), hidQueue.Count));
                        // The DFU manager's percentage is passed through so updateCachedDevices
                        // can hold back onFoundHidDevice after a failed flash.
                        updateCachedDevices(dev.DevicePath, Convert.ToUInt16(dev.vendorId), Convert.ToUInt16(dev.productId), dev, postDfu, internalDfuManager.Percentage);
                    }
                }

                // A BCD flash that ended at the failure percentage retries the recovery download
                // for the first current device. The download runs on a worker task.
                if (internalDfuManager.IsFlashingBCD && internalDfuManager.Percentage == DFUManager.DFU_FAILURE_PERCENTAGE)
                {
                    Device currDevice = currentDevices.ElementAtOrDefault(0);

                    if (currDevice != null)
                    {
                        Logger.LogInfo("Retrying to Downloading the recovery image file");

                        ZentatroHttpPostImpl httpPost = new ZentatroHttpPostImpl();
                        GetLatestFirmwareData latestFirmwareDataObj = new GetLatestFirmwareData(httpPost, currDevice);
                        Firmware latestFirmwareData = latestFirmwareDataObj.DownloadTheFirmwareData();
                        if (latestFirmwareData != null)
                        {
                            currDevice.LatestFirmware = latestFirmwareData;
                            Task.Factory.StartNew(() =>
                            {
                                dlManager.DownloadUpdate(currDevice);
                            });
                        }
                    }
                }
                else if (internalDfuManager.IsFlashingBCD)
                {
                    // A BCD flash that did not fail is treated as finished, so its flags and both
                    // percentages are reset to zero.
                    internalDfuManager.IsFlashingBCD = false;
                    internalDfuManager.Percentage = 0;
                    internalDfuManager.AnyDeviceInDfu = false;
                    dlManager.Percentage = 0;
                }

                Logger.LogDebug("In MakeConnectionWithHIDDevice after lock");
            }
        }

        /// <summary>
        /// Runs the scanner's handshake for one device, serialized with the other scanner
        /// operations by locking the scanner. It returns the refreshed device, or null on failure.
        /// </summary>
        public Device CallBTPCommand(string devicePath, UInt16 vid, UInt16 pid, Device actDevice)
        {
            Logger.LogInfo("*Before lock in RetryBTPCommand*");
            lock (scanner)
            {
                return ((DeviceScannerImpl)scanner).detectCurrentConnectedDevices(devicePath, vid, pid, actDevice);
            }
        }

        public void DisconnectBCDdevice(Device dev)
        {
            // Locks the scanner for the same reason as CallBTPCommand, so a disconnect cannot
            // overlap a handshake.
            Logger.LogInfo("\nBefore lock scanner in DisconnectBCDdevice\n");
            lock (scanner)
            {
                ((DeviceScannerImpl)scanner).removeConnectedDeviceBCD(dev);
            }
        }

        /// <summary>
        /// Up to three attempts with no delay between them. The first non-null result is returned
        /// at once. If all three return null, the result is null.
        /// </summary>
        public Device PutMSPtoDfu(Device dev)
        {
            lock (scanner)
            {
                Device d = null;
                int i = 0;
                while (i < 3)
                {
                    d = ((DeviceScannerImpl)scanner).PutMSP430toDfu(dev);
                    if (d == null)
                    {
                        i++;
                        continue;
                    }
                    break;
                }
                return d;
            }
        }

        /// <summary>
        /// Up to three attempts, sleeping 200 ms after each failure. Three failures cost about 600
        /// ms plus the call times, and the method then returns false.
        /// </summary>
        public bool GracefulDfu(Device dev)
        {
            lock (scanner)
            {
                bool result = false;
                int i = 0;
                while (i < 3)
                {
                    result = ((DeviceScannerImpl)scanner).GracefulDfu(dev);
                    if (!result)
                    {
                        Thread.Sleep(200);
                        i++;
                        continue;
                    }
                    break;
                }
                return result;
            }
        }

        /// <summary>
        /// Takes the device out of currentDevices while it is renamed and gives the scanner the
        /// pending name first. On success the new name is copied into the cached entry with the
        /// same serial. On failure the scanner's pending name is cancelled and the original object
        /// is put back. The lock on currentDevices can be re-entered by FindDeviceFromSerial on the
        /// same thread.
        /// </summary>
        public bool SetDeviceName(string newName, string serial)
        {
            lock (currentDevices)
            {
                Device dev = FindDeviceFromSerial(serial);
                // Keeps the original reference, so the device can be restored after dev has been
                // overwritten with null by a failed command.
                Device previousDev = dev; // backup copy in case of rename failure

                if (dev != null)
                {
                    if (currentDevices.Contains(dev))
                    {
                        currentDevices.Remove(dev);
                    }

                    ((DeviceScannerImpl)scanner).SetNewName(newName, dev);

                    // BTP devices go through a fresh handshake after the scanner has been given
                    // the new name. Other devices are renamed directly through their BCD object.
                    if (Device.IsDeviceBTP(dev.productId))
                    {
                        dev = CallBTPCommand(dev.DevicePath, Convert.ToUInt16(dev.vendorId), Convert.ToUInt16(dev.productId), dev);
                    }
                    else
                    {
                        dev = RenameDeviceBCD(dev, newName);
                    }

                    if (dev != null)
                    {
                        // Battery checking is turned back on here, and again on the failure path,
                        // so both outcomes leave it running.
                        dev.RegisterBatteryChecking();
                        // Update cached device
                        for (int i = 0; i < cachedDevices.Count; i++)
                        {
                            if (cachedDevices[i].deviceSerial == serial)
                            {
                                Logger.LogDebug("Updating device with serial: " + serial + " to new name: " + dev.deviceName);
                                cachedDevices[i].deviceName = dev.deviceName;
                                // The device rejoins currentDevices only inside the
                                // matching-serial branch, before listeners are told of the new
                                // cache.
                                currentDevices.Add(dev);
                                if (OnUpdateCache != null)
                                    OnUpdateCache(ref cachedDevices);
                                break;
                            }
                        }
                        return true;
                    }

                    ((DeviceScannerImpl)scanner).CancelSetNewName();
                    previousDev.RegisterBatteryChecking();
                    currentDevices.Add(previousDev);
                }

                return false;
            }
        }

        /// <summary>
        /// Returns the same object with deviceName set when the BCD call reports success, and null
        /// otherwise, which SetDeviceName treats as a failed rename.
        /// </summary>
        public Device RenameDeviceBCD(Device devRename, string newName)
        {
            Logger.LogInfo(string.Format("Renaming device vid={0}, pid={1} to {2}", devRename.vendorId, devRename.productId, newName));
            bool renameResult = devRename.BCDObjectd.SetDeviceName(newName);
            if (!renameResult)
            {
                return null;
            }
            else
            {
                devRename.deviceName = newName;
                return devRename;
            }
        }

        /// <summary>
        /// Refreshes the device through a full handshake, then copies only batteryLevel into the
        /// cached entry with the same serial. An unknown serial or a failed handshake changes
        /// nothing and raises no event.
        /// </summary>
        public void GetBatteryLevel(string serial)
        {
            lock (this)
            {
                Device dev = FindDeviceFromSerial(serial);

                if (dev != null)
                {
                    dev = CallBTPCommand(dev.DevicePath, Convert.ToUInt16(dev.vendorId), Convert.ToUInt16(dev.productId), dev);
                    if (dev != null)
                    {
                        // Update cached device
                        for (int i = 0; i < cachedDevices.Count; i++)
                        {
                            if (cachedDevices[i].deviceSerial == serial)
                            {
                                Logger.LogInfo("Updating battery level of device with serial: " + serial + " to: " + dev.batteryLevel);
                                cachedDevices[i].batteryLevel = dev.batteryLevel;
                                if (OnUpdateCache != null)
                                    OnUpdateCache(ref cachedDevices);
                                break;
                            }
                        }
                    }
                }
            }
        }

        public void RemoveFromDFUQueue()
        {
            Logger.LogDebug("Calling RemoveFromDFUQueue");
            // Emptying the queue lets the next DFU connect start a new recovery attempt.
            if (dfuQueue.Count > 0)
                dfuQueue.Clear();
        }

        /// <summary>
        /// Handles one DFU device at a time. It takes the first DFU product ID from the serial-port
        /// query, resolves a handle for it and announces it. It then records it as DeviceInDfu and
        /// in dfuQueue before fetching firmware data, and starts the download on a worker task.
        /// </summary>
        private void HandleConnectedDFUDevices()
        {
            if (internalDfuManager.DeviceExistInDfu || dfuQueue.Count > 0)
            {
                Logger.LogDebug("HandleConnectedDFUDevices returning, already have device for DFU");
                return;
            }

            List<string> dfuPids = FindDFUs();

            if (dfuPids.Count > 0)
            {
                Device dev;

                Logger.LogInfo("HandleConnectedDFUDevices(): there is a DFU device");

                uint dfuProductId;
                // The serial query returns hex strings. If parsing fails, product ID 0 is passed to
                // GetDevice.
                uint.TryParse(dfuPids[0], System.Globalization.NumberStyles.HexNumber, null, out dfuProductId);
                IntPtr deviceHandle = PelneZa.PelneZa.GetDevice(dfuProductId);

                PelneZa.BCDeviceData btpDevData = new PelneZa.BCDeviceData();
                // A non-zero result means the description could not be read. The method then
                // returns before anything is queued, so a later connect can try again.
                if (PelneZa.PelneZa.GetDeviceDescription(deviceHandle, ref btpDevData) != 0)
                {
                    Logger.LogError("HandleConnectedDFUDevices unable to get device description for device handle " + deviceHandle.ToString("X"));
                    return;
                }

                dev = new Device();
                dev.DeviceHandle = deviceHandle;
                dev.vendorId = btpDevData.VendorId.ToString();
                dev.productId = btpDevData.ProductId.ToString();
                dev.DevicePath = dev.DeviceHandle.ToString("X");
                dev.InDFU = true;

                if (OnDFUDeviceDiscovered != null)
                {
                    OnDFUDeviceDiscovered(dev);
                }

                DeviceInDfu = dev;
                dfuQueue.Add(dev);
                Logger.LogInfo("Downloading the recovery image file");

                ZentatroHttpPostImpl httpPost = new ZentatroHttpPostImpl();
                GetLatestFirmwareData latestFirmwareDataObj = new GetLatestFirmwareData(httpPost, dev);
                Firmware latestFirmwareData = latestFirmwareDataObj.DownloadTheFirmwareData();
                if (latestFirmwareData != null)
                {
                    dev.LatestFirmware = latestFirmwareData;
                    Task.Factory.StartNew(() =>
                    {
                        dlManager.DownloadUpdate(dev);
                    });
                }
                else
                {
                    Logger.LogError("Unable to obtain firmware data. Cannot download firmware package");
                    // With no firmware data there is nothing to flash. Clearing the queue stops
                    // the early return from blocking the next attempt.
                    dfuQueue.Clear();
                }
            }
        }

        /// <summary>
        /// Gets the connected devices.
        /// </summary>
        public void GetConnectedDevices(bool postDfu = false)
        {
            if (postDfu)
            {
                int numDevices = PelneZa.PelneZa.DeviceCount;
                Logger.LogInfo("Number of found devices in GetConnectedDevices: " + numDevices);
                cachedDevices.Clear();
                lock (currentDevices)
                {
                    currentDevices.Clear();
                }
                Logger.LogInfo("After lock(currentDevices)");
                // Zero or fewer devices tells the caller no device is present. The loop below then
                // does not run.
                if (numDevices <= 0)
                {
                    if (DeviceNotDetectedCallback != null)
                        DeviceNotDetectedCallback();

                }

                Logger.LogInfo("GetConnectedDevices(): trying to connect to connected devices");

                for (int num = 0; num < numDevices; num++)
                {
                    IntPtr deviceHandle = PelneZa.PelneZa.GetDevice(num);

                    // in case GetDevice fails, GetDeviceDescription() will crash while doing Marshal.PtrToStructure(ob, typeof(BCDeviceData));
                    if (deviceHandle == IntPtr.Zero)
                    {
                        Logger.LogError(String.Format("GetConnectedDevices device {0} has IntPtr.Zero device handle", num + 1));
                        continue;
                    }

                    Logger.LogDebug("GetConnectedDevices: Before GetDeviceDescription");
                    PelneZa.BCDeviceData btpDevData = new PelneZa.BCDeviceData();
                    if (PelneZa.PelneZa.GetDeviceDescription(deviceHandle, ref btpDevData) != 0)
                    {
                        Logger.LogError("GetConnectedDevices unable to get device description for device handle " + deviceHandle.ToString("X"));
                        continue;
                    }
                    Logger.LogDebug("GetConnectedDevices: After GetDeviceDescription");

                    if (DFUManager.IsDFUPID(btpDevData.ProductId))
                        continue;

                    Device dev = new Device();
                    dev.productId = btpDevData.ProductId.ToString();
                    dev.vendorId = btpDevData.VendorId.ToString();
                    dev.DeviceHandle = deviceHandle;
                    dev.DevicePath = dev.DeviceHandle.ToString("X");

                    hidQueue.Add(dev);
                    Logger.LogDebug(String.Format("{0} added (num loop) to hidQueue , count is {1}", dev.DeviceHandle, hidQueue.Count));

                    // The whole queue is drained here, so each device is normally handshaken in
                    // the same iteration that queued it.
                    MakeConnectionWithHIDDevice(postDfu);
                }
            }
        }


        /// <summary>
        /// Queries serial devices with the "290B" filter and keeps the product ID strings that
        /// DFUManager accepts as DFU IDs. The query's order is kept, so callers use the first
        /// match.
        /// </summary>
        private List<String> FindDFUs()
        {

            List<String> dfuPIDs = new List<String>();
            QuerySerialPort querySerialPort = new QuerySerialPort();
            querySerialPort.GetSerialDeviceInfo("290B");
            List<String> serialPIDs = querySerialPort.DevicePIDs;

            foreach (String PID in serialPIDs)
            {
                if (DFUManager.IsDFUPID(PID))
                    dfuPIDs.Add(PID);
            }

            return dfuPIDs;
        }

        public int Percentage
        {
            // Reads and writes the scanner's download percentage directly. Nothing else is stored
            // here.
            get { return ((DeviceScannerImpl)scanner).DownloadPercentage; }
            set { ((DeviceScannerImpl)scanner).DownloadPercentage = value; }
        }

        /// <summary>
        /// Linear search of currentDevices that returns the first device whose serial equals the
        /// argument, or null. The lock is re-entrant, so callers that already hold it do not block.
        /// </summary>
        private Device FindDeviceFromSerial(string serial)
        {
            lock (currentDevices)
            {
                foreach (Device dev in currentDevices)
                {
                    if (serial == dev.deviceSerial)
                        return dev;
                }
            }

            return null;
        }

        public void StartScanningDFU()
        {
        }

        public void StopScanningDFU()
        {
        }

        /// <summary>
        /// Starts the scanning.
        /// </summary>
        /// <param name="postDfu">Whether the scan follows a DFU.</param>
        public bool startScanning(bool postDfu = false)
        {
            Logger.LogInfo("\n***Start scanning for the devices***\n");

            InitDeviceManager();
            GetConnectedDevices(postDfu);

            return true;
        }

        public void stopScanning()
        {
            Logger.LogInfo("\n***Stop scanning for the devices***\n");
        }


        /// <summary>
        /// Inits the device manager. This is required before checking for connected devices.
        /// </summary>
        private void InitDeviceManager()
        {
            if (deviceDetection == null)
            {
                try
                {
                    deviceDetection = new PelneZa.DeviceDetectionCb(PelneZa_DeviceDetection);
                    PelneZa.PelneZa.InitDeviceManager((uint)10507, deviceDetection);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Error initializing PelneZa Device Manager: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// A null device leaves the lists unchanged and fires no events. Otherwise the device is
        /// added to currentDevices if missing. Cache entries absent from currentDevices are then
        /// dropped, and devices not yet cached are added, with both events fired at the end.
        /// </summary>
        private void RefreshCachedDevices(Device curDev, UInt16 vid, UInt16 pid)
        {
            Logger.LogDebug("***Entering RefreshCachedDevices***");

            if (curDev != null)
            {
                if (!currentDevices.Contains(curDev))
                {
                    Logger.LogDebug("Device Connected: " + curDev.DevicePath);
                    currentDevices.Add(curDev);
                }
                else
                {
                    Logger.LogDebug("CurrentDevices Already contained: " + curDev.DevicePath);
                }
            }
            else
            {
                Logger.LogDebug("***Exiting RefreshCachedDevices*** (curDev is null)");
                return;
            }

            if (currentDevices.Count <= 0)
            { //if current devices is empty, clear cached devices
                if (DeviceNotDetectedCallback != null)
                    DeviceNotDetectedCallback();
                cachedDevices.Clear();
                if (OnUpdateCache != null)
                    OnUpdateCache(ref cachedDevices);
                Logger.LogDebug("***Entering RefreshCachedDevices*** (currentDevicesCount is " + currentDevices.Count + ")");
                return;
            }

            #region "removingDevices"
            // Iterates a snapshot so entries can be removed from cachedDevices during the loop.
            foreach (Device dev in cachedDevices.ToList())
            {
                if (!currentDevices.Contains(dev))
                {
                    Logger.LogDebug("Removing device " + dev.deviceName + " from devices");
                    cachedDevices.Remove(dev);
                }
            }
            #endregion

            #region "addingDevices"
            foreach (Device dev in currentDevices.ToList())
            {
                if (!cachedDevices.Contains(dev))
                {
                    // The detected callback is raised only for devices whose serial and name are
                    // both set. The device is cached either way.
                    if (DeviceDetectedCallback != null && dev.deviceSerial != null && dev.deviceName != null)
                        DeviceDetectedCallback(dev);

                    Logger.LogDebug("Adding device " + dev.deviceName + " to devices");
                    cachedDevices.Add(dev);

                    if (dev.LatestFirmware == null)
                    {
                        // The firmware check makes synchronous HTTP calls. When reached from
                        // updateCachedDevices, they run while the lock on cachedDevices is held.
                        checkFirmware(dev);
                    }
                }

            }
            #endregion

            if (OnUpdateCache != null)
            {
                Logger.LogDebug("Firing OnUpdateCache event");
                OnUpdateCache(ref cachedDevices);
            }
            if (DiscoveredDevices != null)
            {
                Logger.LogDebug("Firing DiscoveredDevices event");
                DiscoveredDevices(cachedDevices);
            }

            Logger.LogDebug("***Exiting RefreshCachedDevices***");

        }

        /// <summary>
        /// Reruns registration and firmware lookup for every cached device in order, one after
        /// another, on the calling thread.
        /// </summary>
        public void CheckForUpdates()
        {
            for (int i = 0; i < cachedDevices.Count; i++)
            {
                checkFirmware(cachedDevices[i]);
            }
        }

        /// <summary>
        /// Under the lock on cachedDevices, this handshakes the device, merges the result into the
        /// cache and raises onFoundHidDevice. The event is not raised when the handshake fails or
        /// percentComplete equals the DFU failure percentage. A failed handshake after a DFU is
        /// reported to the DFU manager as HandshakeFailed.
        /// </summary>
        public void updateCachedDevices(string devicePath, UInt16 vid, UInt16 pid, Device actDevice, bool postDfu, int percentComplete)
        {

            Logger.LogInfo("-In updateCachedDevices, before lock-");
            lock (cachedDevices)
            {
                Logger.LogInfo("-In updateCachedDevices, inside lock-");
                Device dev = CallBTPCommand(devicePath, vid, pid, actDevice);
                RefreshCachedDevices(dev, vid, pid);
                if (dev != null && percentComplete != DFUManager.DFU_FAILURE_PERCENTAGE)
                    if (onFoundHidDevice != null)
                        onFoundHidDevice(dev);
                if (dev == null & postDfu)
                {
                    Logger.LogError("Device failed post-DFU handshake. Reporting DFU as successful to user but as HandshakeFailed to backend");
                    internalDfuManager.StopDfuAndReport(UpdateFailure.FailureReason.HandshakeFailed);
                }
            }
            Logger.LogInfo("-In updateCachedDevices, after lock-");
        }

        /// <summary>
        /// Registers the device first. INVALID_TOKEN and INVALID_MAC_ADDRESS stop the check, and
        /// every other status continues. The code name and firmware are then fetched. With no newer
        /// firmware, latestFirmwareId is set to currentFirmwareId, so the two IDs are equal.
        /// </summary>
        public void checkFirmware(Device device)
        {
            Logger.LogInfo("Trying to register the device");
            RegisterDevice regDev = new RegisterDevice();
            DeviceRegistrationStatus resultCode = regDev.RegisterZentatroDevice(device);

            if (resultCode == DeviceRegistrationStatus.INVALID_TOKEN 
                 || resultCode == DeviceRegistrationStatus.INVALID_MAC_ADDRESS)
            {             
                Logger.LogError("Could not register the device");
            }
            else
            {
                Logger.LogInfo("Getting device code-name");
                ZentatroHttpPostImpl httpCodeNamePost = new ZentatroHttpPostImpl();
                GetFirmwareCodeName getCodeName = new GetFirmwareCodeName(httpCodeNamePost, device);
                device.CodeName = getCodeName.GetTheCodeName();

                Logger.LogInfo("Device is registered, waiting to get the firmware from API");
                ZentatroHttpPostImpl httpPost = new ZentatroHttpPostImpl();
                ZentatroDeviceFirmwareCheck firmwareCheck = new ZentatroDeviceFirmwareCheck(httpPost, device);

                Firmware firmwareVar = null;
                if (firmwareCheck.FirmwareAvailable())
                {
                    firmwareVar = firmwareCheck.GetFirmware();
                    device.latestFirmwareId = firmwareVar.ID;
                    device.LatestFirmware = firmwareVar;
                }
                else
                {
                    Logger.LogInfo("Firmware not available");
                    device.latestFirmwareId = device.currentFirmwareId;
                }

                #region ReportMspUpgradable
                ReportMspUpgradable(device);
                #endregion ReportMspUpgradable
            }
        }

        /// <summary>
        /// Runs only for product ID 512, parsed as decimal, and only when the MSP state is not
        /// Unsupported. The JSON body is built by string concatenation: the system-information
        /// fragment sits right after the opening brace, followed by the device fields. result is
        /// the numeric value of the MspUpgradable enum.
        /// </summary>
        private void ReportMspUpgradable(Device device)
        {
            if (UInt16.Parse(device.productId) != 512)
            {
                return;
            }

            if (device.MspUpgradable == Device.MSPUpgradable.Unsupported)
            {
                Logger.LogInfo("ReportMspUpgradable: nothing to report.  Device has firmware version " + device.firmwareVersion);
                return;
            }
            string postData = "{ ";
            SystemInformationAnalys sysInfoJsonObj = new SystemInformationAnalys();
            postData += sysInfoJsonObj.SystemInfoJsonFormat();
            postData = postData + ", \"product_id\": \"" + device.productId
                                      + "\", \"device_serial\": \"" + device.deviceSerial
                                      + "\" ,\"firmware_version\": \"" + device.firmwareVersion
                                      + "\" ,\"token_device\": \"" + device.GetToken()
                                      + "\" ,\"action\": \"Hardware-Check\" "
                                      + ",\"target\": \"device_events\" "
                                      + ",\"result\": " + Convert.ToUInt16(device.MspUpgradable)
                                      + " }";

            ZentatroHttpPostImpl httpPostLog = new ZentatroHttpPostImpl();
            Logger.LogDebug("Right before try catch for sending the request");

            try
            {
                // A failed log post is only logged, so the firmware check that called this still
                // completes.
                httpPostLog.GetResponseJSON(HttpRequestType.Log, postData, device.deviceSerial, ZentatroContentType.JsonFormat);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
            }
        }


        /// <summary>
        /// Remove Device From Catched List
        /// </summary>
        /// <param name="dev">Device Profile</param>
        public void RemovedCached(Device dev)
        {
            Logger.LogDebug("***Entering RemovedCache***");
            try
            {
                bool wasRemoved = false;
                foreach (Device d in cachedDevices.ToList())
                {
                    if (d.deviceSerial == dev.deviceSerial && dev.productId == d.productId)
                    {
                        Logger.LogDebug("Removing cached device " + dev.deviceName);
                        cachedDevices.Remove(dev);
                        wasRemoved = true;
                    }
                }
                if (!wasRemoved)
                {
                    Logger.LogDebug("RemovedCache did not remove device " + dev.deviceName);
                }
            }
            catch(Exception ex)
            {
                Logger.LogError("Exception in RemovedCache: " + ex.Message);
            }


            Logger.LogDebug("***Exiting RemovedCache***");
        }

        /// <summary>
        /// Gets a value indicating whether this instance is flashing.
        /// </summary>
        /// <value><c>true</c> if this instance is flashing; otherwise, <c>false</c>.</value>
        public bool IsFlashing
        {
            get { return isFlashing; }
            set { isFlashing = value; }
        }

        /// <summary>
        /// Gets the devices.
        /// </summary>
        public List<Device> CachedDevices { get { return cachedDevices; } }

        /// <summary>
        /// Cacheds the devices as json private.
        /// </summary>
        /// <returns>JSonPackPrivate.</returns>
        private object lockJson;
        /// <summary>
        /// Builds the internal view by copying selected fields of each cached device into a new
        /// PrivateDevice. lockJson is taken only by this method and cachedDevicesAsJSON.
        /// </summary>
        public JSonPackPrivate cachedDevicesAsJsonPrivate()
        {
            lock (lockJson)
            {
                JSonPackPrivate json = new JSonPackPrivate();
                // Private device JSON contains all device fields - including the 
                // internal fields which should not be exposed to app developper
                json.devices = new PackDevicePrivate[cachedDevices.Count];
                int i = 0;
                foreach (Device dev in cachedDevices)
                {
                    PackDevicePrivate packDev = new PackDevicePrivate();
                    PrivateDevice privDev = new PrivateDevice();
                    privDev.batteryLevel = dev.batteryLevel;
                    privDev.colorId = dev.colorId;
                    privDev.currentFirmwareId = dev.currentFirmwareId;
                    privDev.deviceName = dev.deviceName;
                    privDev.deviceSerial = dev.deviceSerial;
                    privDev.firmwareVersion = dev.firmwareVersion;
                    privDev.isCharging = dev.isCharging;
                    privDev.productId = dev.productId;
                    privDev.vendorId = dev.vendorId;
                    privDev.isUpdating = dev.isUpating;

                    packDev.device = privDev;
                    json.devices[i] = packDev;
                    i++;
                }
                return json;
            }
        }

        /// <summary>
        /// Cacheds the devices as json.
        /// </summary>
        /// <returns>JSonPack.</returns>
        public JSonPack cachedDevicesAsJSON()
        {
            lock (lockJson)
            {
                JSonPack json = new JSonPack();
                json.devices = new PackDevice[cachedDevices.Count];
                int i = 0;
                foreach (Device dev in cachedDevices)
                {
                    json.devices[i] = new PackDevice();
                    json.devices[i].device = dev;
                    i++;
                }
                return json;
            }
        }

        /// <summary>
        /// Must be set before detection events arrive, because the callback and queue code read the
        /// DFU manager without a null check.
        /// </summary>
        public void SetDfuManager(DFUManager dfuManager)
        {
            internalDfuManager = dfuManager;
        }

        public DFUManager GetDfuManager()
        {
            return internalDfuManager;
        }

        public event Action dfuFinished;
        /// <summary>
        /// Raises dfuFinished if a handler is attached, with no arguments.
        /// </summary>
        public void DFUFinished()
        {
            if (dfuFinished != null)
                dfuFinished();
        }

        /// <summary>
        /// Blocks the caller for up to 30 seconds. PixieHandle is reset to zero first, so a zero
        /// handle after return means no product 0x201 device connected in time.
        /// </summary>
        public void WaitForPixieHandle()
        {
            Logger.LogInfo("Start Waiting For Pixie Handle");
            PixieHandle = IntPtr.Zero;
            // A fresh event is created for each wait and released when it ends. The detection
            // callback sets it when product 0x201 connects.
            using (ManualResetEvent waiter = new ManualResetEvent(false))
            {
                pixieWaiter = waiter;
                waiter.WaitOne(HANDLE_WAIT_TIMEOUT_MILLISEC);
                pixieWaiter = null;
            }
        }

        /// <summary>
        /// Called from the detection callback while WaitForPixieHandle is blocking. Setting the
        /// event wakes that thread.
        /// </summary>
        public void ClearPixieWaiter()
        {
            Logger.LogInfo("Stop Waiting For Pixie Handle");
            pixieWaiter.Set();
            pixieWaiter = null;
        }

        /// <summary>
        /// Empties both lists under the same lock order as RemoveDeviceFromCache and stops battery
        /// checking for every current device. Unlike that method, it closes no transports and
        /// raises no events.
        /// </summary>
        public void RemoveAllDevicesFromCache()
        {
            try
            { 
                lock (currentDevices)
                {
                    lock (cachedDevices)
                    {
                        foreach (Device dev in currentDevices.ToList())
                        {
                            dev.RemoveBatteryChecking();
                            Logger.LogDebug("Removing " + dev.deviceName + " from currentDevices");
                            currentDevices.Remove(dev);
                            if (cachedDevices.Contains(dev))
                            {
                                Logger.LogInfo("!!! Removing the device battery checking, cause the device is removed !!!");
                                Logger.LogDebug("Removing " + dev.deviceName + " from (cached) devices");
                                cachedDevices.Remove(dev);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception in RemoveAllDevicesFromCache: " + ex.Message);
            }
        }
    }
}

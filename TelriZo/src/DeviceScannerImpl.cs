/*
 * Forwards device requests to one DeviceManager created in the constructor from the vendor id.
 * Each method makes a single DeviceManager call. Connecting is the only place with a choice: it
 * picks the BTP or BCD path by Device.IsDeviceBTP(pid).
 */
using System.Management;
using System.Windows.Forms;

namespace TelriZo
{
    public interface DeviceScanner
    {
    }

    class DeviceScannerImpl : DeviceScanner
    {
        private DeviceManager deviceManager;

        public event DFUFlashDone DeviceFlashDone;

        public Device SetNewName(string newName, Device dev)
        {
            return deviceManager.SetNewDeviceName(newName, dev);
        }

        public void CancelSetNewName()
        {
            deviceManager.CancelSetNewDeviceName();
        }

        public Device PutMSP430toDfu(Device dev)
        {
            return deviceManager.PutMSP430IntoDFU(dev);
        }

        public bool GracefulDfu(Device dev)
        {
            return deviceManager.GracefulDFU(dev);
        }

        public DeviceScannerImpl(string vid)
        {
            deviceManager = new DeviceManager(vid);
        }

        /// <summary>
        /// Checks for subscribers first, since invoking an event with none attached would throw.
        /// </summary>
        private void deviceManager_OnDFUFlashDoneEvent(Device dev)
        {
            if (DeviceFlashDone != null) DeviceFlashDone(dev);
        }

        public int DownloadPercentage
        {
            get { return deviceManager.Percentage; }
            set { deviceManager.Percentage = value; }
        }

        /// <summary>
        /// Returns whatever the chosen connect returns, including null on failure. The BTP path
        /// opens a new session on every call, while the BCD path reads identity data only on the
        /// first connect.
        /// </summary>
        public Device detectCurrentConnectedDevices(string devicePath, ushort vid, ushort pid, Device dev)
        {
            if (Device.IsDeviceBTP(pid))
            {
                return deviceManager.ConnectToConnectedDevice_BTP(devicePath, vid, pid, dev);
            }
            else
            {
                return deviceManager.ConnectToConnectedDevice_BCD(devicePath, vid, pid, dev);
            }
        }

        public void removeConnectedDeviceBCD(Device dev)
        {
            deviceManager.RemoveConnectedDevice_BCD(dev);
        }
    }
}

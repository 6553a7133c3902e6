using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace TelriZo
{
    ///
    /// Temporarily registers a device's name for restoration once the device
    /// has been updated successfully.
    ///
    /// The specific use case addressed by this class is performing software
    /// updates on PH1, SW1 and KJ1 devices which transition from ADK 1.x to ADK
    /// 2.x. The older versions of ADK 1.x reset a device when the name is
    /// changed. This presents the possibility of having the rename communicated
    /// to the device but failing to actually perform the reset which leaves the
    /// device in a corrupted state. Until this problem is solved, this class
    /// aims to recitify the user experience by actually renaming the device
    /// after the firmware update is over.
    ///
    public class DeviceNameRestorer
    {
        // Map a device's serial to the name the device should have post update
        private ListDictionary deviceNames;

        private DeviceAvailabilityManager deviceAvailMgr;

        public DeviceNameRestorer(DeviceAvailabilityManager dam)
        {
            deviceNames = new ListDictionary();
            deviceAvailMgr = dam;
        }

        /// <summary>
        /// Only for SW1, PH1 and KJ1 moving from major version 1 to 2 or higher. Parse errors or a
        /// null LatestFirmware are logged and give false.
        /// </summary>
        private bool IsRequired(Device device)
        {
            bool isRequired = false;
            try
            {
                switch (Convert.ToUInt16(device.productId))
                {
                    case 0x200:     // SW1
                    case 0x600:     // PH1
                    case 0x1200:    // KJ1
                        Version current = new Version(device.firmwareVersion);
                        Version latest = new Version(device.LatestFirmware.VersionString());
                        isRequired = (current.Major == 1 && latest.Major >= 2);
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception in DeviceNameRestorer.IsRequired: " + ex.Message);
            }

            return isRequired;
        }

        public void Add(Device device)
        {
            if (IsRequired(device))
            {
                // ListDictionary.Add throws for a null serial, or for the same serial added again
                // before Restore removes it.
                deviceNames.Add(device.deviceSerial, device.deviceName);
            }
        }

        public bool Restore(string serial)
        {
            bool success = false;

            if (serial != null && deviceNames.Contains(serial))
            {
                string newName = (string)deviceNames[serial];
                Logger.LogInfo(string.Format("Attempting to restore name of device {0} to {1}", serial, newName));

                success = deviceAvailMgr.SetDeviceName(newName, serial);
                if (!success)
                {
                    Logger.LogError(string.Format("Failed to restore name of device {0} to {1}", serial, newName));
                }
                // The entry is dropped even after a failed rename, so each rename is tried only
                // once; a report is sent either way.
                deviceNames.Remove(serial);

                Report(success, serial, newName);
            }

            return success;
        }

        /// <summary>
        /// The token is derived only from the serial, so a throwaway Device is enough to produce
        /// it.
        /// </summary>
        private void Report(bool success, string serial, string newName)
        {
            // Get the token associated with this device
            Device device = new Device();
            device.deviceSerial = serial;

            RenameDeviceAPI.Report(success, newName, serial, device.GetToken(), true);
        }
    }
}

/*
 * Watches WMI for Plug and Play entities appearing or disappearing, polled every 2 seconds through
 * the WITHIN 2 clause, and turns them into DeviceInserted and DeviceRemoved events. The
 * constructor builds both watchers, but they deliver nothing until Start; Stop halts them, and
 * Dispose stops and then releases them. Insertions are filtered to one device class GUID and
 * report the raw PnP DeviceID. Removals are not filtered and report the FriendlyName looked up in
 * the registry, or an empty string. Exceptions inside the handlers are logged, not thrown.
 */
using System;
using System.Management;
using Microsoft.Win32;

namespace TelriZo
{
    public class DeviceDetector : IDisposable
    {
        public delegate void DeviceInsertedHandler(
            object sender, DeviceChangedEventArgs eventArgs);

        public delegate void DeviceRemovedHandler(
            object sender, DeviceChangedEventArgs eventArgs);

        private readonly Guid GUID_DEVCLASS_MEDIA
            = new Guid("{EB7813AF-9C70-4523-A5fF-642A87ECA562}");

        private readonly Guid HID_GUID_DEVCLASS_MEDIA
            = new Guid("{745a17a0-74d3-11d0-b6fe-00a0c90f57da}");

        private ManagementEventWatcher insertWatcher;

        private ManagementEventWatcher removeWatcher;

        public DeviceDetector()
        {
            EstablishWatchedEvents();
        }

        public event DeviceInsertedHandler DeviceInserted;

        public event DeviceRemovedHandler DeviceRemoved;

        public void Start()
        {
            try
            {
                // Any failure starting a watcher is logged and swallowed, so the caller sees no
                // error. If the insert watcher fails to start, the remove watcher is not started.
                insertWatcher.Start();
                removeWatcher.Start();
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception in DeviceDetector.Start: " + ex.Message);
            }
        }

        public void Stop()
        {
            // Unlike Start, failures here reach the caller.
            insertWatcher.Stop();
            removeWatcher.Stop();
        }
        private void EstablishWatchedEvents()
        {
            // This query does not filter creation events by class; the handler checks ClassGuid
            // instead.
            insertWatcher = new ManagementEventWatcher(
                "SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'");
            insertWatcher.EventArrived +=
                insertWatcher_EventArrived;
            // Selects only TargetInstance and applies no class filter, so every PnP removal raises
            // DeviceRemoved.
            removeWatcher = new ManagementEventWatcher(
                "SELECT TargetInstance FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity' ");
            removeWatcher.EventArrived +=
                removeWatcher_EventArrived;
        }

        private string GetDeviceName(string deviceID)
        {
            // Builds the registry path from the first three backslash-separated parts of the ID,
            // e.g. A\B\C\D reads HKLM\SYSTEM\CurrentControlSet\Enum\A\B\C. Fewer than three parts,
            // a missing key or a missing FriendlyName value all give an empty string.
            var parts = deviceID.Split("\\".ToCharArray());
            if (parts.Length >= 3)
            {
                var regpath =
                    "SYSTEM\\CurrentControlSet\\Enum\\" + parts[0] + "\\" + parts[1] + "\\" + parts[2];
                using (var key =
                    Registry.LocalMachine.OpenSubKey(regpath))
                {
                    if (key != null)
                    {
                        var val = key.GetValue("FriendlyName");
                        if (val != null)
                            return val.ToString();
                    }
                }
            }

            return string.Empty;
        }

        private void insertWatcher_EventArrived(object sender,
                                                EventArrivedEventArgs e)
        {
            try
            {
                var instance =
                (ManagementBaseObject)e.NewEvent["TargetInstance"];
                // An entity without a ClassGuid makes the Guid constructor throw; the catch logs
                // it and no event is raised.
                var deviceClass = new Guid((string)instance["ClassGuid"]);
                if (deviceClass == GUID_DEVCLASS_MEDIA)
                {
                    var name = (string)instance["DeviceID"];
                    // Empty IDs are dropped. A null DeviceID throws here and is logged by the
                    // catch.
                    if (name.Length <= 0) return;
                    if (DeviceInserted != null)
                        DeviceInserted(this, new DeviceChangedEventArgs { DeviceName = name });
                }
             }
            catch (Exception ex)
            {
                Logger.LogError("Exception in DeviceDetector.insertWatcher_EventArrived: " + ex.Message);
            }
        }

        private void removeWatcher_EventArrived(object sender,
                                                EventArrivedEventArgs e)
        {
            try
            {
                var instance =
                    (ManagementBaseObject)e.NewEvent.Properties["TargetInstance"].Value;
                // Subscribers get the friendly name, not the DeviceID that DeviceInserted
                // delivers, so the two events carry different kinds of string for the same device.
                string deviceName = GetDeviceName(instance.Properties["DeviceID"].Value.ToString());
				
                if (DeviceRemoved != null)
                    DeviceRemoved(this, new DeviceChangedEventArgs { DeviceName = deviceName });
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception in DeviceDetector.removeWatcher_EventArrived: " + ex.Message);
            }
        }

        public void Dispose()
        {
            // If either Stop throws, the exception reaches the caller and the Dispose calls after
            // it are skipped.
            insertWatcher.Stop();
            removeWatcher.Stop();
            insertWatcher.Dispose();
            removeWatcher.Dispose();
        }
    }
}

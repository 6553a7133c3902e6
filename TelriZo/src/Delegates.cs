using System.Collections.Generic;

namespace TelriZo
{
    public delegate void DeviceDetected(Device device);
    public delegate void DeviceNotDetected();
    public delegate void UpdateCachedDevices(ref List<Device> devices);
    public delegate void DFUDeviceDiscovered(Device device);
    public delegate void AvailableDevicesFound(List<Device> devices);
    public delegate void HIDDeviceDiscovered(Device device);
    public delegate void BatteryTimerTick(Device device);
    public delegate void DeviceIsBackAlive(Device device);
    public delegate void DeviceNeverCameBack(Device device, long duration, UpdateFailure.FailureReason reason);
    public delegate void DFUFlashDone(Device device);
    public delegate void ReceivedGetRequest(string serial);
    public delegate void ReceivedAppRequest();
}

/*
 * Event data carrying one string: a PnP device ID or a friendly name.
 */
using System;

namespace TelriZo
{
    public class DeviceChangedEventArgs : EventArgs 
    {
        public string DeviceName { get; set; }
    }
}

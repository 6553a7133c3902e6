/*
 * Maps a product ID, given as a decimal string, to one of the Devices values.
 */
using System;

namespace TelriZo
{
    public class DeviceType
    {
        private Device device;
        
        public DeviceType(Device dev)
        {
            device = dev;
        }

        public enum Devices
        {
            PILL,
            PILLXL,
            STUDIO_WIRELESS,
            KING_JAMES_WIRELESS,
            SOLO_WIRELESS,
            NON_BTP_DEVICE
        }

        public Devices WhatDevice(string pid)
        {
            Devices dev = Devices.PILLXL;
            // UInt16.Parse reads base 10, e.g. "8192" (0x2000) gives PILL. A null or non-numeric
            // string throws. 9728 (0x2600), which Device.IsDeviceBTP accepts, falls through to
            // NON_BTP_DEVICE.
            switch (UInt16.Parse(pid))
            {
                case 0x2000:
                    dev = Devices.PILL;
                    break;
                case 0x2100:
                    dev = Devices.PILLXL;
                    break;
                case 0x200:
                    dev = Devices.STUDIO_WIRELESS;
                    break;
                case 0x1200:
                    dev = Devices.KING_JAMES_WIRELESS;
                    break;
                case 0x600:
                    dev = Devices.SOLO_WIRELESS;
                    break;
                default:
                    dev = Devices.NON_BTP_DEVICE;
                    break;
            }
            return dev;
        }
    }
}

/*
 * Plain data holders with public fields and no logic: JSonPack groups PackDevice entries, each
 * wrapping a Device, plus status integers and a server string, while JSonPackPrivate groups
 * PackDevicePrivate entries that wrap PrivateDevice records.
 */
namespace TelriZo
{
    public class JSonPack
    {
        /// <summary>
        /// Left null by the constructor, so it must be assigned before it is read.
        /// </summary>
        public PackDevice[] devices;
        public int upToDate;
        public int dfuStat;
        public string server;
        
        public JSonPack()
        {
        }
    }

    /// <summary>
    /// Defaults to 1 for upToDate and 0 for dfuStat, while JSonPack leaves both at 0.
    /// </summary>
    public class JSonPackPrivate
    {
        /// <summary>
        /// Also null until assigned.
        /// </summary>
        public PackDevicePrivate[] devices;
        public int upToDate = 1;
        public int dfuStat = 0;
        public string server;
        public string appVersion;

        public JSonPackPrivate()
        {
        }
    }

    public class PackDevicePrivate
    {
        public PrivateDevice device;
        public PackDevicePrivate()
        {
        }

    }

    /// <summary>
    /// Battery level, product id and vendor id are held as strings, not numbers.
    /// </summary>
    public class PrivateDevice
    {
        public string batteryLevel;
        public string colorId;
        public string currentFirmwareId;
        public string deviceName;
        public string deviceSerial;
        public string firmwareVersion;
        public bool isCharging;
        public string productId;
        public string vendorId;
        public bool isUpdating;
    }

    public class PackDevice
    {
        public Device device;
        public PackDevice()
        {
        }

    }

  
}

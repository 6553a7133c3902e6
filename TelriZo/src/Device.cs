/*
 * Holds the state of one connected device: identity strings filled in by callers, three version
 * numbers, DFU flags, native handles and two library objects used to talk to it. A 60-second timer
 * forwards each tick to OnBatteryTimerTick subscribers, but nothing here starts it; callers reach
 * it through BatteryTimer. GetToken derives a bcrypt token from the serial, so the same serial
 * always gives the same token. The product-ID helpers parse productId as a decimal string. Copies
 * come either shallow through Clone or deep through DeepClone.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Timers;
using PelneZa;

namespace TelriZo
{
    using BCrypt.Net;
    /// <summary>
    /// Must stay serializable because DeepClone runs it through BinaryFormatter; every field type
    /// reachable from here must be serializable too, or be marked NonSerialized (the timer, the
    /// library objects and the event subscribers, which a deep clone leaves unset), or cloning throws.
    /// </summary>
    [Serializable]
    public class Device : ICloneable
    {
        public string colorId; 
        /// <summary>
        /// CreateSalt cuts this field in place at its first NUL character, so after GetToken it may
        /// hold a shorter string than was assigned.
        /// </summary>
        public string deviceSerial; 
        /// <summary>
        /// Held as a decimal string: GetHIDProductId, IsDFUPID6 and DeviceType.WhatDevice all parse
        /// it as base 10.
        /// </summary>
        public string productId;
        public string vendorId;
        public string deviceName;
        public string currentFirmwareId;
        public string latestFirmwareId;
        public string batteryLevel;
        public bool isCharging;
        public string firmwareVersion;
        private string deviceType;
        private string devicePath;
        /// <summary>
        /// IntPtr is serializable, so a deep clone carries the same raw handle and context values
        /// as the source.
        /// </summary>
        private IntPtr deviceHandle;
        private IntPtr deviceContext;
        [NonSerialized]
        private PelneZa.PelneZa btpLib;
        [NonSerialized]
        private BixHidWin bixLib;
        [NonSerialized]
        private Timer batteryTimer;
        private bool _inDfu;
        private int verMajor;
        private int verMinor;
        private int verRevision;
        private string codeName;
        [field: NonSerialized]
        public event BatteryTimerTick OnBatteryTimerTick;
        public Firmware LatestFirmware { get; set; }
        public MSPUpgradable MspUpgradable { get; set; }
        public bool RecoveryDFU { get; set; }
        public string DfuFile { get; set; }
        public enum MSPUpgradable
        {
            Unsupported = -1,
            No = 0,
            Yes = 1,
            TimedOut = 2
        }
        private bool isConnectedToBCD;
        public string GetDeviceBTPVersion
        {
            // Joins the three numbers with dots, e.g. 1, 0 and 2 give "1.0.2".
            get { return verMajor + "." + verMinor + "." + verRevision; }
        }
        public string CodeName
        {
            get { return codeName; }
            set { codeName = value; }
        }
        public int VersionMajor
        {
            get { return verMajor; }
            set { verMajor = value; }
        }
        public int VersionMinor
        {
            get { return verMinor; }
            set { verMinor = value; }
        }
        public int VersionRevision
        {
            get { return verRevision; }
            set { verRevision = value; }
        }
        public bool isUpating;
        /// <summary>
        /// True for any version at or above 1.0.2: 0.9.9 and 1.0.1 give false, while 1.0.2, 1.1.0
        /// and 2.0.0 give true.
        /// </summary>
        public bool BTPVersionSupportsGracefulDFU()
        {
            if (verMajor > 1)
                return true;
            if (verMajor == 1 && verMinor > 0)
                return true;
            if (verMajor == 1 && verMinor == 0 && verRevision >= 2)
                return true;
            return false;
        }
        public bool InDFU
        {
            get { return _inDfu; }
            set { _inDfu = value; }
        }
        public bool IsConnectedToBCD
        {
            get { return isConnectedToBCD; }
            set { isConnectedToBCD = value; }
        }
        public static bool IsDeviceBTP(UInt16 pid)
        {
            return pid == 0x2000 || pid == 0x2100 || pid == 0x200 || pid == 0x1200 || pid == 0x600 || pid == 0x2600;
        }

        public static bool IsDeviceBTP(string productID)
        {
            // Compares against decimal renderings, because int.ToString gives base 10: 0x2000
            // becomes "8192", so "8192" matches while "2000" or "0x2000" does not. The ID list is
            // the same as in the UInt16 overload.
            return productID == 0x2000.ToString() || productID == 0x2100.ToString() || productID == 0x200.ToString()
                   || productID == 0x1200.ToString() || productID == 0x600.ToString() || productID == 0x2600.ToString();
        }
        public Device()
        {
            _inDfu = false;
            // A new System.Timers.Timer is disabled until started, so battery polling stays off
            // until a caller starts it through BatteryTimer.
            batteryTimer = new Timer();
            // Interval is in milliseconds: one tick every 60 seconds.
            batteryTimer.Interval = 60000;
            batteryTimer.Elapsed += batteryTimer_Elapsed;
        }
        public void RemoveBatteryChecking()
        {
             batteryTimer.Elapsed -= batteryTimer_Elapsed;
        }
        public void RegisterBatteryChecking()
        {
            // Removing first makes the call repeatable: removing a handler that is not attached
            // does nothing, so repeated calls leave exactly one subscription.
            batteryTimer.Elapsed -= batteryTimer_Elapsed;
            batteryTimer.Elapsed += batteryTimer_Elapsed;
            
        }
        private void batteryTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so subscribers run off
            // the caller's thread. With no subscribers the tick is only logged.
            Logger.LogInfo("Battery elapsed inside the device class for device: " + deviceName);
            if (OnBatteryTimerTick != null)
                OnBatteryTimerTick(this);
        }
        public bool IsBatteryTimerTickNull()
        {
            return OnBatteryTimerTick == null;
        }
        public static T DeepClone<T>(T obj)
        {
            // Round-trips the object through BinaryFormatter: serialize, rewind to position 0 so
            // Deserialize reads from the start, then cast. Deserialization does not run the Device
            // constructor, so the copy has no timer until one is assigned through BatteryTimer.
            using (var ms = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(ms, obj);
                ms.Position = 0;

                return (T)formatter.Deserialize(ms);
            }
        }

        public object Clone()
        {
            // Shallow copy: the clone shares the timer, the library objects and the event
            // subscriber list with the original, while value fields are copied and string
            // references are shared.
            return MemberwiseClone();
        }

        public string DeviceType
        {
            get { return deviceType; }
            set { deviceType = value; }
        }

        public Timer BatteryTimer
        {
            get { return batteryTimer; }
            set { batteryTimer = value; }
        }

        public string DevicePath
        {
            get { return devicePath; }
            set { devicePath = value; }
        }

        public IntPtr DeviceHandle
        {
            get { return deviceHandle; }
            set { deviceHandle = value; }
        }

        public IntPtr DeviceContext
        {
            get { return deviceContext; }
            set { deviceContext = value; }
        }

        public PelneZa.PelneZa BTPObjectd
        {
            get { return btpLib; }
            set { btpLib = value; }
        }

        public BixHidWin BCDObjectd
        {
            get { return bixLib; }
            set { bixLib = value; }
        }

        public override bool Equals(object obj)
        {
            // Exact type check, so an instance of a subclass never equals a Device. Equality needs
            // a non-null serial matching the other's and equal names, where two null names count
            // as equal.
            if (obj.GetType() != typeof(Device))
                return false;

            if (deviceSerial != null && deviceSerial.Equals(((Device)obj).deviceSerial) && string.Equals(deviceName, ((Device)obj).deviceName))
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashing only the serial stays consistent with Equals, because devices that are equal
            // always have equal serials.
            return deviceSerial.GetHashCode();
        }

        private string CreateSalt()
        {
            // A null serial gives a null salt, which GetToken passes on to BCrypt.
            if (deviceSerial == null)
                return null;
            string serial = "";
            string Salt;
            if (deviceSerial.Contains('\0'))
            {
                // Cuts the serial at the first NUL and writes the result back to deviceSerial,
                // e.g. "AB12" followed by NUL padding becomes "AB12".
                int characterIndex = deviceSerial.IndexOf('\0');
                deviceSerial = deviceSerial.Remove(characterIndex, deviceSerial.Length - characterIndex);
            }
            // Left-pads with zeros to 14 characters, e.g. "12345" becomes "00000000012345"; a
            // longer serial is kept whole, which makes the salt longer.
            serial = (deviceSerial).PadLeft(14, '0');

            // The salt is a fixed prefix, then the padded serial, then a closing '$'.
            Salt = "$2y$10$SALTPART" + serial + "$";
            Logger.LogInfo("Salt length: " + Salt.Length);

            return Salt;
        }

        public string GetToken()
        {
            string tokenString = "";
            try
            {
                // CreateSalt trims the serial first, so the password is the trimmed serial on every
                // call. Any failure is logged and yields an empty token.
                string salt = CreateSalt();
                tokenString = BCrypt.HashPassword(deviceSerial, salt);
            }
            catch (Exception ex)
            {
                Logger.LogDebug(ex.Message);
            }
            return tokenString;
        }

        public bool ShouldSerializeFirmware()
        {
            return false;
        }

        public string GetHIDProductId()
        {
            // Clears the low four bits of the decimal-parsed ID, e.g. "8198" (0x2006) gives "8192"
            // (0x2000). A null productId converts to 0 and gives "0", and non-numeric text throws
            // FormatException.
            return ((Convert.ToInt32(productId) & (0xFFF0))).ToString();
        }

        public bool IsADK3()
        {
            bool isADK3 = false;
            if (firmwareVersion != null)
            {
                // System.Version needs at least a major and a minor part: "2.1.0" gives true and
                // "1.9" gives false, while a single number such as "2" throws.
                isADK3 = new Version(firmwareVersion).Major >= 2;
            }
            // Firmware version API is currently unavailable in DFU mode
            else if (IsDFUPID6())
            {
                isADK3 = true;
            }

            return isADK3;
        }

        public bool IsDFUPID6()
        {
            // Parses productId as decimal. Null converts to 0 and so gives false, and a value
            // above 65535 throws OverflowException.
            uint pid = Convert.ToUInt16(productId);
            const uint pid6 = 6;
            // True only when bits 1 and 2 are both set, e.g. 8198 (0x2006) & 6 is 6, so true; 8196
            // (0x2004) & 6 is 4, so false.
            return (pid & pid6) == pid6;
        }
    }
}

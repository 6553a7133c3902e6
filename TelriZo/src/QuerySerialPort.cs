/*
 * Walks the present devices of the Ports setup class through SetupAPI and collects the
 * four-character product id that follows the given vendor id. GetSerialDeviceInfo opens a device
 * information set and enumerates it by index until enumeration fails. For each device it reads
 * SPDRP_HARDWAREID into one shared buffer and appends ids not yet in DevicePIDs. The set is
 * destroyed in finally. DevicePIDs is not cleared on entry, so repeated calls accumulate ids,
 * while an exception inside the loop empties it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace TelriZo
{
    /// <summary>
    /// Lists the product ids (hex text) of the present serial-port devices of one vendor through
    /// SetupAPI, reading the hardware ids of the ports class ("USB\VID_xxxx&amp;PID_xxxx...").
    /// </summary>
    public class QuerySerialPort
    {
        /// <summary>
        /// This is the well-known GUID of the Ports (COM &amp; LPT) setup class. It is not readonly
        /// because SetupDiGetClassDevs takes it by ref, which C# rejects for a static readonly
        /// field outside the static constructor.
        /// </summary>
        private static Guid GUID_DEVCLASS_PORTS = new Guid("{4D36E978-E325-11CE-BFC1-08002BE10318}");
        /// <summary>
        /// Restricts the set to devices currently present, not every device ever installed.
        /// </summary>
        private const uint DIGCF_PRESENT = 0x2;
        /// <summary>
        /// The hardware ID property is a REG_MULTI_SZ, a list of null-separated strings ending in
        /// an extra null.
        /// </summary>
        private const uint SPDRP_HARDWAREID = 0x1;
        /// <summary>
        /// SetupDiGetClassDevs reports failure with this value (-1), not with zero.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// CharSet.Unicode binds the W entry point, so the property bytes are UTF-16, which is why
        /// they are decoded with Encoding.Unicode.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint property,
            out uint propertyRegDataType, byte[] propertyBuffer, uint propertyBufferSize, out uint requiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        /// <summary>
        /// Holds distinct upper-case product ids in the order they were first found; only
        /// GetSerialDeviceInfo fills it.
        /// </summary>
        public List<string> DevicePIDs { get; private set; } = new List<string>();

        /// <summary>
        /// Runs inside a native callback, so every failure is logged and leaves the list empty.
        /// </summary>
        public void GetSerialDeviceInfo(string vid)
        {
            // Starts invalid so finally only destroys a set that was actually created.
            IntPtr devInfoSet = INVALID_HANDLE_VALUE;
            try
            {
                devInfoSet = SetupDiGetClassDevs(ref GUID_DEVCLASS_PORTS, IntPtr.Zero, IntPtr.Zero, DIGCF_PRESENT);
                if (devInfoSet == INVALID_HANDLE_VALUE)
                {
                    Logger.LogError("QuerySerialPort: SetupDiGetClassDevs failed, error " + Marshal.GetLastWin32Error());
                    return;
                }
                // For example, vid "0a12" gives "USB\VID_0A12&PID_". The id text is upper-cased
                // too, so the match ignores case.
                string prefix = "USB\\VID_" + vid.ToUpperInvariant() + "&PID_";
                SP_DEVINFO_DATA devInfo = new SP_DEVINFO_DATA();
                // cbSize must hold the marshalled struct size before the first
                // SetupDiEnumDeviceInfo call. That size differs between 32- and 64-bit processes
                // because of the IntPtr field.
                devInfo.cbSize = (uint)Marshal.SizeOf(devInfo);
                // The 1024-byte buffer is reused for every device. A hardware id list longer than
                // that makes the property call fail, and that device is skipped.
                byte[] buffer = new byte[1024];
                // Stops at the first index for which SetupDiEnumDeviceInfo returns false, normally
                // after the last device.
                for (uint i = 0; SetupDiEnumDeviceInfo(devInfoSet, i, ref devInfo); i++)
                {
                    uint regType, size;
                    if (!SetupDiGetDeviceRegistryProperty(devInfoSet, ref devInfo, SPDRP_HARDWAREID, out regType, buffer, (uint)buffer.Length, out size))
                    {
                        continue;
                    }
                    // size counts the bytes written, including the separators, so the string keeps
                    // '\0' characters between the ids. The prefix is searched across all of them
                    // at once.
                    string ids = Encoding.Unicode.GetString(buffer, 0, (int)size).ToUpperInvariant();
                    int at = ids.IndexOf(prefix);
                    // Four characters must follow the prefix. For example,
                    // "USB\VID_0A12&PID_1234&REV_0100" with its 17-character prefix at index 0
                    // needs Length >= 21 and yields "1234". Only the first match in each device's
                    // list is used.
                    if (at >= 0 && ids.Length >= at + prefix.Length + 4)
                    {
                        string pid = ids.Substring(at + prefix.Length, 4);
                        // Several ports of one product add their id only once.
                        if (!DevicePIDs.Contains(pid))
                        {
                            DevicePIDs.Add(pid);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception in QuerySerialPort.GetSerialDeviceInfo: " + ex.Message);
                // This also drops ids found by earlier calls.
                DevicePIDs.Clear();
            }
            finally
            {
                if (devInfoSet != INVALID_HANDLE_VALUE)
                {
                    SetupDiDestroyDeviceInfoList(devInfoSet);
                }
            }
        }
    }
}

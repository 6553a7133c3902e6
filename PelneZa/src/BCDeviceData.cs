/*
 * Three 32-bit unsigned device identifiers laid out for marshalling to and from native code.
 */
using System.Runtime.InteropServices;

namespace PelneZa
{
    public struct BCDeviceData
    {
        [MarshalAs(UnmanagedType.U4)]
        public uint VendorId;
        [MarshalAs(UnmanagedType.U4)]
        public uint ProductId;
        [MarshalAs(UnmanagedType.U4)]
        public uint LocationID;
    };
}

/*
 * Holds the DevicesFile fixture that all Devices tests share, and tests the PelneZa layer
 * directly. GetDevicesCommand reports AsyncDevice arrivals and removals through OnAdd and
 * OnRemove, Connect performs the handshake, and the other calls read and write one device. A test
 * that unplugs a device by rewriting the devices file restores the file afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using PelneZa.Commands;
using Xunit;

namespace TelriZo.Tests
{
    /// <summary>
    /// The simulated devices of the native stand-ins for this test run (TELRIZO_DEVICES): a Pill XL for
    /// the PelneZa tests, a Pill and a BCD Power Go for the DeviceManager tests, and another vendor's
    /// device in DFU mode (a serial port) for QuerySerialPort.
    /// </summary>
    public class DevicesFile
    {
        public const string PillXL = "vid=290B; pid=2100; serial=XL00000001; name=XL Test; colour=5; fwid=5100; fw=2.3.1; btp=1.0.7; battery=64; charging=1; mac=02:11:22:33:44:55";
        public const string Pill = "vid=290B; pid=2000; serial=PL00000001; name=Pill Test; colour=3; fwid=4200; fw=3.1.0; btp=1.0.2; battery=80; charging=0";
        public const string PowerGo = "vid=290B; pid=0800; serial=PG0000000001; name=Go Test; colour=2; fwid=870; fw=1.1.0; btp=0.0.0; battery=55; charging=1";
        public const string DfuMode = "vid=1234; pid=2006; serial=DF00000001";
        public static readonly string[] All = { PillXL, Pill, PowerGo, DfuMode };
        public readonly string Path = System.IO.Path.GetTempFileName();

        public DevicesFile()
        {
            // The file is written with all four devices before TELRIZO_DEVICES is set, and xUnit
            // builds this fixture before the first test of the collection.
            Write(All);
            Environment.SetEnvironmentVariable("TELRIZO_DEVICES", Path);
        }

        /// <summary>
        /// WriteAllLines replaces the file, so each call must list every device that stays plugged
        /// in; any line left out counts as an unplug.
        /// </summary>
        public void Write(params string[] lines) => File.WriteAllLines(Path, lines);

        public static bool WaitFor(Func<bool> condition, int ms = 20000)
        {
            // With the default 20000 ms this is up to 400 polls at 50 ms. The condition is checked
            // once more at the end, and that result is what is returned.
            for (int i = 0; i < ms / 50 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        public static uint Pid(AsyncDevice device)
        {
            var data = new PelneZa.BCDeviceData();
            // The product id is read from the native description of the handle, not from the
            // product id string the AsyncDevice was built with.
            PelneZa.PelneZa.GetDeviceDescription(device.Handle, ref data);
            return data.ProductId;
        }

        // The first device of this product id that GetDevicesCommand has added.
        public static AsyncDevice Added(List<AsyncDevice> added, uint pid)
        {
            AsyncDevice device = null;
            // The lock matches the one taken in the OnAdd handlers that fill the list. The
            // assignment inside the condition keeps the device found by the successful poll.
            Assert.True(WaitFor(() => { lock (added) return (device = added.Find(d => Pid(d) == pid)) != null; }));
            return device;
        }
    }

    /// <summary>
    /// Every class marked Collection("Devices") gets this one DevicesFile, and xUnit runs those
    /// classes one after another.
    /// </summary>
    [CollectionDefinition("Devices")]
    public class DevicesCollection : ICollectionFixture<DevicesFile> { }

    [Collection("Devices")]
    public class PelneZaTests
    {
        readonly DevicesFile devices;

        public PelneZaTests(DevicesFile devices) => this.devices = devices;

        [Fact]
        public void HandshakeAndCommandsReadTheDeviceAndSetItsName()
        {
            using (var command = new GetDevicesCommand())
            {
                var added = new List<AsyncDevice>();
                command.OnAdd += (s, d) => { lock (added) added.Add(d); };
                command.Execute();
                AsyncDevice device = DevicesFile.Added(added, 0x2100);

                DeviceInfo info = device.Connect().Result;
                Assert.Equal("XL00000001", info.SerialNo);
                // colour=5 comes back as "05", and btp=1.0.7 becomes Version 1.0.0.7.
                Assert.Equal("05", info.Color);
                Assert.Equal("5100", info.FirmwareId);
                Assert.Equal(new Version(1, 0, 0, 7), info.Version);
                Assert.True(device.IsOpened);
                // The commands below go out on a session of their own.
                device.BTPDevice.SetSession(1);

                Assert.Equal(new Version(2, 3, 1), device.GetFirmwareVersion().Result);
                Assert.Equal("02:11:22:33:44:55", device.GetMac().Result);
                BatteryLevel battery = device.GetBatteryLevel().Result;
                Assert.Equal(64, battery.Level);
                Assert.True(battery.IsCharging);

                // SetName's result and GetName must both give the name back unchanged, so the
                // umlaut has to survive the write and the read.
                Assert.Equal("Grüne Pille", device.SetName("Grüne Pille").Result);
                Assert.Equal("Grüne Pille", device.GetName().Result);
                Assert.True(device.Disconnect().Result);
                Assert.False(device.IsOpened);
            }
        }

        [Fact]
        public void DisconnectTerminatesTheEngineAndTheDeviceManager()
        {
            IntPtr manager = PelneZa.PelneZa.InitDeviceManager(0x290B, null), list;
            uint count = 0;
            Assert.Equal(0, PelneZa.PelneZa.bc_device_mgr_get_device_list(manager, out list, ref count));
            var handles = new IntPtr[count];
            Marshal.Copy(list, handles, 0, handles.Length);
            // Every handle is wrapped with product id "2100"; the real Pill XL is picked by the id
            // read from its description.
            var device = handles.Select(h => new AsyncDevice(new PelneZa.PelneZa(h, manager, "290B", "2100"))).First(d => DevicesFile.Pid(d) == 0x2100);
            Assert.NotNull(device.Connect().Result);

            Assert.Equal(1, device.BTPDevice.Disconnect());
            // -1 after Disconnect shows that the device manager itself no longer answers.
            Assert.Equal(-1, PelneZa.PelneZa.bc_device_mgr_get_device_list(manager, out list, ref count));
        }

        [Fact]
        public void UnpluggedDeviceIsRemovedByItsHandle()
        {
            using (var command = new GetDevicesCommand())
            {
                var added = new List<AsyncDevice>();
                var removed = new List<AsyncDevice>();
                command.OnAdd += (s, d) => { lock (added) added.Add(d); };
                command.OnRemove += (s, d) => { lock (removed) removed.Add(d); };
                command.Execute();
                AsyncDevice pillXL = DevicesFile.Added(added, 0x2100);
                try
                {
                    devices.Write(DevicesFile.Pill, DevicesFile.PowerGo, DevicesFile.DfuMode);
                    Assert.True(DevicesFile.WaitFor(() => { lock (removed) return removed.Count > 0; }));
                    // Assert.Same requires each removal to be reported with the AsyncDevice object
                    // that arrived, not a new one for the same handle.
                    lock (removed) Assert.All(removed, d => Assert.Same(pillXL, d));
                }
                finally
                {
                    devices.Write(DevicesFile.All);
                }
                // Plugged in again it arrives with a new handle.
                Assert.True(DevicesFile.WaitFor(() => { lock (added) return added.Any(d => d != pillXL && DevicesFile.Pid(d) == 0x2100); }));
            }
        }
    }
}

/*
 * Drives device discovery, connection, renaming and battery reads through
 * DeviceAvailabilityManager and DeviceManager against the simulated devices listed in the shared
 * DevicesFile. Devices are plugged in and out by rewriting that file. Tests that change the file
 * restore DevicesFile.All in finally, so the next test starts from the same four devices. The
 * Devices collection shares one DevicesFile with the other test classes and keeps their tests from
 * running in parallel, since all of them rewrite the same file.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelneZa.Commands;
using Xunit;

namespace TelriZo.Tests
{
    [Collection("Devices")]
    public class DeviceTests
    {
        readonly DevicesFile devices;

        public DeviceTests(DevicesFile devices) => this.devices = devices;

        // Scans as TrayServer.InitManagers does (no service reachable) until all three devices are cached.
        static DeviceAvailabilityManager Scan(out Device pill, out Device powerGo)
        {
            var manager = new DeviceAvailabilityManager("290B", null, null, new ApplicationUpgrade("http://127.0.0.1:9/appcast.xml"));
            manager.SetDfuManager(new DFUManager(manager));
            manager.startScanning();
            // The count is three because DevicesFile.All has three devices of vendor 290B; the
            // fourth line has vendor 1234 and is not cached. The list is read under its own lock,
            // as the manager may still be changing it.
            Assert.True(DevicesFile.WaitFor(() => { lock (manager.CachedDevices) return manager.CachedDevices.Count == 3; }));
            lock (manager.CachedDevices)
            {
                // productId holds the decimal product id: 0x2000 is 8192 for the Pill, and 0x0800
                // is 2048 for the Power Go.
                pill = manager.CachedDevices.First(d => d.productId == "8192");
                powerGo = manager.CachedDevices.First(d => d.productId == "2048");
            }
            return manager;
        }

        [Fact]
        public void ConnectsBtpAndBcdDevicesAndRenamesThem()
        {
            var manager = Scan(out Device pill, out Device powerGo);
            // Tuples compare element by element, so one assert checks every field read in the
            // handshake. batteryLevel is text and isCharging is a bool, taken from battery=80 and
            // charging=0.
            Assert.Equal(("200003PL00000001", "Pill Test", "80", false, "3.1.0", "4200", "3", "PILL", "1.0.2"),
                (pill.deviceSerial, pill.deviceName, pill.batteryLevel, pill.isCharging, pill.firmwareVersion, pill.currentFirmwareId, pill.colorId, pill.DeviceType, pill.GetDeviceBTPVersion));
            Assert.Equal(("PG0000000001", "Go Test", "55", true, "1.1.0", "2"),
                (powerGo.deviceSerial, powerGo.deviceName, powerGo.batteryLevel, powerGo.isCharging, powerGo.firmwareVersion, powerGo.colorId));

            Assert.True(manager.SetDeviceName("Pill Renamed", pill.deviceSerial));
            Assert.True(manager.SetDeviceName("Go Renamed", powerGo.deviceSerial));
            // An empty name is refused (BTP: by SetNameCommand, BCD: by the device); an unknown serial finds nothing.
            Assert.False(manager.SetDeviceName("", pill.deviceSerial));
            Assert.False(manager.SetDeviceName("", powerGo.deviceSerial));
            Assert.False(manager.SetDeviceName("Nobody", "NOSUCHSERIAL"));
            lock (manager.CachedDevices)
                Assert.Equal(new[] { "Go Renamed", "Pill Renamed" }, manager.CachedDevices.Where(d => d.productId != "8448").Select(d => d.deviceName).OrderBy(n => n));
        }

        [Fact]
        public void BatteryReadAndUnplugUpdateTheCache()
        {
            var manager = Scan(out Device pill, out Device powerGo);
            try
            {
                // Only the battery and charging fields change. The already cached pill and powerGo
                // objects are expected to take the new values once GetBatteryLevel reads them.
                devices.Write(DevicesFile.PillXL, DevicesFile.Pill.Replace("battery=80; charging=0", "battery=21; charging=1"), DevicesFile.PowerGo.Replace("battery=55", "battery=9"), DevicesFile.DfuMode);
                Thread.Sleep(2500);
                manager.GetBatteryLevel(pill.deviceSerial);
                manager.GetBatteryLevel(powerGo.deviceSerial);
                Assert.Equal(("21", true, "9"), (pill.batteryLevel, pill.isCharging, powerGo.batteryLevel));

                devices.Write(DevicesFile.PillXL, DevicesFile.Pill, DevicesFile.DfuMode);
                // Leaving the Power Go out of the file unplugs it. The check is on the same object
                // reference, so it passes once that Device leaves the cache.
                Assert.True(DevicesFile.WaitFor(() => { lock (manager.CachedDevices) return !manager.CachedDevices.Contains(powerGo); }));
                // Plugged in again while the others are known, it is handshaken and cached again.
                devices.Write(DevicesFile.All);
                // The match is by serial rather than by the removed reference, since the entry
                // cached after replugging need not be the same object.
                Assert.True(DevicesFile.WaitFor(() => { lock (manager.CachedDevices) return manager.CachedDevices.Any(d => d.deviceSerial == powerGo.deviceSerial); }));
            }
            finally
            {
                devices.Write(DevicesFile.All);
            }
        }

        // Devices that leave one command unanswered (stand-in field silent): a failed handshake gives
        // no device, and graceful DFU answers false when its connect or its start command fails. The
        // MSP state read from a Studio Wireless is not handed on to the device connected next.
        [Fact]
        public void FailedCommandsGiveNoDeviceAndNoGracefulDfu()
        {
            // The Wireless line has no silent field, so its handshake completes; the Plus and
            // Studio lines each carry one.
            devices.Write(DevicesFile.All.Concat(new[] {
                "vid=290B; pid=0200; serial=SW0000000001; name=Wireless Test; colour=1; fwid=900; fw=1.3.0; btp=1.0.2; battery=70; charging=0",
                "vid=290B; pid=2600; serial=PP0000000001; name=Plus Test; colour=2; fwid=2600; fw=1.3.0; btp=1.0.2; battery=70; charging=0; silent=03EA",
                "vid=290B; pid=1200; serial=ST0000000001; name=Studio Test; colour=1; fwid=1200; fw=1.5.0; btp=1.0.1; battery=70; charging=0; silent=0008" }).ToArray());
            try
            {
                using (var command = new GetDevicesCommand())
                {
                    var added = new List<AsyncDevice>();
                    command.OnAdd += (s, d) => { lock (added) added.Add(d); };
                    command.Execute();
                    Device Arrived(ushort pid)
                    {
                        AsyncDevice a = DevicesFile.Added(added, pid);
                        // vendorId and productId are the decimal forms of the hex ids: 0x290B is
                        // 10507, and 0x1200 is 4608.
                        return new Device { DeviceHandle = a.Handle, vendorId = "10507", productId = pid.ToString(), BTPObjectd = a.BTPDevice };
                    }
                    var manager = new DeviceManager("290B");
                    Device wireless = manager.ConnectToConnectedDevice_BTP("", 0x290B, 0x200, Arrived(0x200));
                    Device plus = manager.ConnectToConnectedDevice_BTP("", 0x290B, 0x2600, Arrived(0x2600));
                    // Plus is connected right after Wireless on the same manager, so Unsupported
                    // shows that the Yes read from Wireless did not carry over.
                    Assert.Equal((Device.MSPUpgradable.Yes, Device.MSPUpgradable.Unsupported), (wireless.MspUpgradable, plus.MspUpgradable));

                    Device studio = Arrived(0x1200);
                    // Both GracefulDFU calls run in tasks, each with its own manager, started
                    // before the handshake below; their results are read only after it.
                    Task<bool> startFails = Task.Run(() => new DeviceManager("290B").GracefulDFU(plus));
                    Task<bool> connectFails = Task.Run(() => new DeviceManager("290B").GracefulDFU(studio));
                    // The Studio's handshake fails on its unanswered command, so no Device comes
                    // back.
                    Assert.Null(manager.ConnectToConnectedDevice_BTP("", 0x290B, 0x1200, new Device { DeviceHandle = studio.DeviceHandle, vendorId = "10507", productId = "4608" }));
                    Assert.Equal((false, false), (startFails.Result, connectFails.Result));
                }
            }
            finally
            {
                devices.Write(DevicesFile.All);
                Thread.Sleep(2500);
            }
        }

        [Fact]
        public void DeepCloneCopiesADeviceWithItsTimerAndSubscribers()
        {
            var device = new Device { deviceSerial = "S1", deviceName = "Pill" };
            // A subscriber is attached first, so the clone has an event delegate to copy and not
            // only plain fields.
            device.OnBatteryTimerTick += d => { };
            Assert.Equal(device, Device.DeepClone(device));
        }

        [Fact]
        public void SerialPortQueryListsOnlyTheVendorsDevicesInDfuMode()
        {
            using (var command = new PelneZa.Commands.GetDevicesCommand())
            {
                command.Execute();
                var query = new QuerySerialPort();
                // 1234 and 2006 match the DfuMode line of DevicesFile.All. No line with vendor
                // 290B is in DFU mode, so that query finds none.
                query.GetSerialDeviceInfo("1234");
                Assert.Equal(new[] { "2006" }, query.DevicePIDs);
                // A fresh QuerySerialPort keeps the first query's result out of the second assert.
                query = new QuerySerialPort();
                query.GetSerialDeviceInfo("290B");
                Assert.Empty(query.DevicePIDs);
            }
        }
    }
}

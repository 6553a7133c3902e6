/*
 * Runs the firmware download and flash path against a ZentatroServer process, which serves
 * packages built from a catalogue written by the constructor. Each test gets its own server,
 * because xUnit creates a new instance of the class per test and Dispose kills that process. Dev
 * builds a Device whose LatestFirmware points at one file on that server. Download hands that
 * device to a DownloadManager and waits for the extension callback or a failure. The flash tests
 * then feed the downloaded file into DFUManager as TrayServer does.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PelneZa.Commands;
using Xunit;

namespace TelriZo.Tests
{
    [Collection("Devices")]
    public class FirmwareUpdateTests : IDisposable
    {
        readonly Process server;
        readonly string baseUrl;
        readonly DevicesFile devices;

        // The stand-in service builds the firmware files from this catalogue.
        public FirmwareUpdateTests(DevicesFile devices)
        {
            this.devices = devices;
            // Binding to port 0 lets the system pick a free port. The listener is stopped at once
            // so the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string catalogue = Path.GetTempFileName();
            // Each line holds the hex pid, name, codename, firmware id, version and kind. The
            // server names each file codename_PID_fwid, with .zip for kind bcd and .dfu otherwise,
            // so 0x1200 with kjw and 1300 is served as kjw_1200_1300.dfu.
            File.WriteAllText(catalogue, "0x1200 | Studio | kjw | 1300 | 1.6.0 | dfu1\n0x2000 | Pill | michigan | 4300 | 3.2.0 | dfu2\n"
                + "0x2100 | Pill XL | rave | 5200 | 2.4.0 | dfu2\n0x0800 | Power Go | powergo | 880 | 1.2.0 | bcd\n0x2600 | Pill Plus | fc | 2700 | 1.4.0 | bcd\n");
            string dir = Path.GetDirectoryName(new Uri(typeof(FirmwareUpdateTests).Assembly.CodeBase).LocalPath);
            server = Process.Start(new ProcessStartInfo("mono", "ZentatroServer.exe --port " + port + " --catalogue " + catalogue)
                { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = dir });
            // The server prints its single line only after its listener has started, so reading
            // that line waits until requests can be served.
            server.StandardOutput.ReadLine();
            baseUrl = "http://127.0.0.1:" + port + "/firmware/";
        }

        public void Dispose() => server.Kill();

        /// <summary>
        /// The download URL is the tenth Firmware argument; pid only becomes the decimal productId
        /// and part of the serial.
        /// </summary>
        Device Dev(int pid, string file) => new Device
        {
            productId = pid.ToString(), deviceSerial = "SER" + pid, firmwareVersion = "1.0.0",
            LatestFirmware = new Firmware("1", "", "", "", "", "1", "0", "0", "", baseUrl + file, "", "", "", "", "")
        };

        // Extension count called back (null: none) and the final download percentage.
        static (uint? ext, int pct) Download(Device dev)
        {
            uint? ext = null;
            var dm = new DownloadManager((d, n) => ext = n);
            Assert.True(dm.DownloadUpdate(dev));
            // This polls up to 200 times at 50 ms, about 10 s in all, and stops early once the
            // callback has run or Percentage is -1.
            for (int i = 0; i < 200 && ext == null && dm.Percentage != -1; i++) Thread.Sleep(50);
            return (ext, dm.Percentage);
        }

        [Fact]
        public void SingleStagePackageIsDownloadedAndHandedOnAsOneExtension()
        {
            Device dev = Dev(0x1200, "kjw_1200_1300.dfu");
            Assert.Equal((1u, 100), Download(dev));
            Assert.EndsWith(".dfu", dev.DfuFile);
            // 1300 and 1.6.0 are the firmware id and version on the kjw line of the catalogue.
            Assert.Contains("FWID=1300 VERSION=1.6.0", File.ReadAllText(dev.DfuFile));
        }

        [Fact]
        public void BcdDeviceGetsTheZipAsOneExtension()
        {
            Device dev = Dev(0x0800, "powergo_0800_880.zip");
            // Setting BCDObjectd is what makes this a BCD device for the download; its handles are
            // zero.
            dev.BCDObjectd = new BixHidWin(IntPtr.Zero, IntPtr.Zero, "290B", "0800");
            Assert.Equal((1u, 100), Download(dev));
            // A non-null result shows that the downloaded .zip opens as a BCD package.
            Assert.NotNull(BixHidWin.UnzipFwPathforBCD(dev.DfuFile));
        }

        [Theory]
        [InlineData(0x2000, "michigan_2000_4300.dfu", 2u)]
        [InlineData(0x2000, "rave_2100_5200.dfu", null)]   // module types of another product
        [InlineData(0x2600, "fc_2600_2700.zip", null)]     // a zip is no package for a BTP device
        public void TwoStagePackageMustCarryTheModuleTypesOfTheDevice(int pid, string file, uint? ext)
        {
            // A null extension count means failure, for which Percentage ends at -1; any count
            // means it reached 100.
            Assert.Equal((ext, ext == null ? -1 : 100), Download(Dev(pid, file)));
        }

        [Fact]
        public void FailedDownloadSetsMinusOne()
        {
            // kjw_1200_9999.dfu matches no catalogue line, so the server answers 404.
            // DownloadUpdate still returns true, and the failure shows only as Percentage -1 with
            // no callback. A Device with nothing set is refused at once with false.
            Assert.Equal((null, -1), Download(Dev(0x1200, "kjw_1200_9999.dfu")));
            Assert.False(new DownloadManager((d, n) => { }).DownloadUpdate(new Device()));
        }

        // From the downloaded package until the device is back with the new firmware. Two-stage and BCD
        // flashes ran end to end in the program; here every earlier DeviceAvailabilityManager of the test
        // process still gets the device events, which start part two twice.
        [Fact]
        public void SingleStageFlashBringsTheDeviceBackWithTheNewFirmware()
        {
            // This is the only device plugged in, so the scan below caches exactly one.
            devices.Write("vid=290B; pid=1200; serial=ST00000009; fwid=1200; fw=1.5.0; name=Flash Test; colour=1; btp=1.0.1; battery=80; charging=0");
            try
            {
                Thread.Sleep(2500);
                var dam = new DeviceAvailabilityManager("290B", null, null, new ApplicationUpgrade("http://127.0.0.1:9/appcast.xml"));
                var dfu = new DFUManager(dam);
                dam.SetDfuManager(dfu);
                Device back = null;
                dfu.OnDeviceBackAlive += d => back = d;
                dam.startScanning();
                Assert.True(DevicesFile.WaitFor(() => dam.CachedDevices.Count == 1));
                Device dev = dam.CachedDevices[0];
                // Dev(0, ...) is used only for its LatestFirmware, which points at the kjw
                // package.
                dev.LatestFirmware = Dev(0, "kjw_1200_1300.dfu").LatestFirmware;
                // What TrayServer.DownloadCompleted and its DfuFinished handler do.
                Assert.True(new DownloadManager((d, n) => { dam.IsFlashing = true; dfu.DoSingleStageDFU(d); dam.IsFlashing = false; dam.startScanning(true); }).DownloadUpdate(dev));
                Assert.True(DevicesFile.WaitFor(() => back != null));
                // The device comes back with the kjw line's version 1.6.0 and firmware id 1300 in
                // place of its 1.5.0 and 1200, and Percentage is back at 0.
                Assert.Equal(("1.6.0", "1300", 0), (back.firmwareVersion, back.currentFirmwareId, dfu.Percentage));
            }
            finally
            {
                devices.Write(DevicesFile.All);
                Thread.Sleep(2500);
            }
        }

        // A BCD device busy with an update over another transport (stand-in field session) is not
        // flashed; a BCD file that does not unzip, and a flash of a device unplugged before it
        // starts, are reported as failed flashes.
        [Fact]
        public void FlashThatCannotGoAheadFails()
        {
            const string busyGo = "vid=290B; pid=0800; serial=PG0000000002; name=Busy Go; colour=2; fwid=870; fw=1.1.0; btp=0.0.0; battery=55; charging=0; session=1";
            const string studio = "vid=290B; pid=1200; serial=ST00000010; name=Studio Test; colour=1; fwid=1200; fw=1.5.0; btp=1.0.1; battery=80; charging=0";
            devices.Write(DevicesFile.Pill, busyGo, studio);
            try
            {
                Thread.Sleep(2500);
                using (var command = new GetDevicesCommand())
                {
                    var added = new List<AsyncDevice>();
                    var removed = new List<AsyncDevice>();
                    command.OnAdd += (s, d) => { lock (added) added.Add(d); };
                    command.OnRemove += (s, d) => { lock (removed) removed.Add(d); };
                    command.Execute();
                    var dam = new DeviceAvailabilityManager("290B", null, null, null);
                    var dfu = new DFUManager(dam);
                    dam.SetDfuManager(dfu);
                    UpdateFailure.FailureReason? failure = null;
                    // Only the failure reason is kept from OnDeviceNeverBack; null after the first
                    // flash shows the busy device was refused without that event.
                    dfu.OnDeviceNeverBack += (d, t, r) => failure = r;
                    bool? flashed = null;
                    var download = new DownloadManager((d, n) => flashed = dfu.DoSingleStageDFU(d));
                    dam.SetDownloadManager(download);

                    // productId 2048 is 0x0800; the BCD connect uses the handle that
                    // GetDevicesCommand reported for that product.
                    Device go = new DeviceManager("290B").ConnectToConnectedDevice_BCD("", 0x290B, 0x0800, new Device { DeviceHandle = DevicesFile.Added(added, 0x0800).Handle, vendorId = "10507", productId = "2048" });
                    go.LatestFirmware = Dev(0, "powergo_0800_880.zip").LatestFirmware;
                    Assert.True(download.DownloadUpdate(go));
                    Assert.True(DevicesFile.WaitFor(() => flashed != null));
                    Assert.Equal((false, -1, null), (flashed, dfu.Percentage, failure));

                    // The assignment inside the call sets DfuFile to a new temp file and fills it
                    // with text that is not a zip.
                    File.WriteAllText(go.DfuFile = Path.GetTempFileName(), "no zip");
                    Assert.False(dfu.DoSingleStageDFU(go));
                    // After this failure, neither IsFlashingBCD nor DeviceExistInDfu is left set.
                    Assert.Equal((UpdateFailure.FailureReason.PackageInvalid, false, false), (failure, dfu.IsFlashingBCD, dfu.DeviceExistInDfu));

                    AsyncDevice gone = DevicesFile.Added(added, 0x1200);
                    // The Studio is left out of the file, so it is unplugged; the flash waits
                    // until its AsyncDevice has been reported removed.
                    devices.Write(DevicesFile.Pill, busyGo);
                    Assert.True(DevicesFile.WaitFor(() => { lock (removed) return removed.Contains(gone); }));
                    // 4608 is 0x1200, the Studio's product id.
                    Assert.False(dfu.DoSingleStageDFU(new Device { DeviceHandle = gone.Handle, vendorId = "10507", productId = "4608", DfuFile = Path.GetTempFileName() }));
                    Assert.Equal(UpdateFailure.FailureReason.DFUPreparingFailed, failure);
                }
            }
            finally
            {
                devices.Write(DevicesFile.All);
                Thread.Sleep(2500);
            }
        }

        /// <summary>
        /// Single stage passes native progress through, part one maps it onto 0 to 50, and part two
        /// maps it onto 50 to 100. So 60 gives 30 in part one (60/2) and 80 in part two (50 +
        /// 60/2), while 0 in part two gives 50.
        /// </summary>
        [Theory]
        [InlineData(DFUManager.DFUStage.SingleStage, 60, 60)]
        [InlineData(DFUManager.DFUStage.TwoStagePartOne, 60, 30)]
        [InlineData(DFUManager.DFUStage.TwoStagePartTwo, 60, 80)]
        [InlineData(DFUManager.DFUStage.TwoStagePartTwo, 0, 50)]
        public void FlashProgressIsMappedByStage(DFUManager.DFUStage stage, float native, int shown)
        {
            var dfu = new DFUManager(new DeviceAvailabilityManager("290B", null, null, null));
            // 8192 is 0x2000, a Pill.
            var dev = new Device { productId = "8192" };
            // No file to flash: each call only sets its stage.
            if (stage == DFUManager.DFUStage.SingleStage) dfu.DoSingleStageDFU(dev);
            else if (stage == DFUManager.DFUStage.TwoStagePartOne) dfu.DoTwoStageDFUPartOne(dev);
            else dfu.DoTwoStageDFUPartTwo(dev);
            dfu.DfuProgressCallback(IntPtr.Zero, PelneZa.DFUEvent.Downloading, native);
            Assert.Equal(shown, dfu.Percentage);
        }
    }
}

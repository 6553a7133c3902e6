using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace TelriZo
{
    public delegate void DownloadDone(Device device, uint numExtensions);

    /// <summary>
    /// Downloads a device's latest firmware package in the background, checks its header and
    /// hands it on through the callback.
    /// </summary>
    public class DownloadManager
    {
        private DownloadDone callback;
        private Stopwatch clock = new Stopwatch();

        public int Percentage { get; set; }

        public int DownloadTime { get { return (int)clock.Elapsed.TotalSeconds; } }

        public DownloadManager(DownloadDone callback)
        {
            this.callback = callback;
        }

        public bool DownloadUpdate(Device device)
        {
            if (device == null || device.LatestFirmware == null || string.IsNullOrEmpty(device.LatestFirmware.FileURL))
            {
                Logger.LogError("DownloadUpdate: no firmware link");
                return false;
            }
            Uri uri;
            if (!Uri.TryCreate(device.LatestFirmware.FileURL, UriKind.Absolute, out uri))
            {
                Logger.LogError("DownloadUpdate: invalid firmware link " + device.LatestFirmware.FileURL);
                return false;
            }
            Percentage = 0;
            new Thread(() => Download(device, uri)) { IsBackground = true, Name = "Download" }.Start();
            return true;
        }

        private void Download(Device device, Uri uri)
        {
            bool bcd = device.BCDObjectd != null;
            string file = Path.Combine(Path.GetTempPath(), "TelriZo_" + DateTime.Now.Ticks + (bcd ? ".zip" : ".dfu"));
            Logger.LogInfo("DfuUpdateStartPost returned: " + DFUManager.DfuUpdateStartPost(device, device.InDFU).ToString(Newtonsoft.Json.Formatting.None));
            clock.Restart();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(file))
                {
                    long total = response.ContentLength, done = 0;
                    byte[] buffer = new byte[8192];
                    int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, n);
                        done += n;
                        // stays above 0 while running, so /devices/status shows the download
                        Percentage = total > 0 ? Math.Max(1, (int)(done * 100 / total)) : 1;
                    }
                }
                Percentage = 100;
                clock.Stop();
                Logger.LogInfo(string.Format("Downloaded {0} in {1} s", file, DownloadTime));
            }
            catch (Exception e)
            {
                clock.Stop();
                Logger.LogError("Firmware download failed: " + e.Message);
                NetSafe.DeleteFile(file);
                Fail(device, UpdateFailure.FailureReason.FileDownloadFailed);
                return;
            }

            device.DfuFile = file;
            uint numExtensions = (uint)DFUFileExtension.SINGLE;
            if (!bcd)
            {
                ushort[] moduleTypes;
                numExtensions = ReadPackageHeader(file, out moduleTypes);
                if (!new ModuleTypeCheck(Convert.ToUInt16(device.GetHIDProductId()), numExtensions).Validate(moduleTypes))
                {
                    Logger.LogError(string.Format("Invalid package {0}: {1} extensions", file, numExtensions));
                    NetSafe.DeleteFile(file);
                    Fail(device, UpdateFailure.FailureReason.PackageInvalid);
                    return;
                }
            }
            callback(device, numExtensions);
        }

        private void Fail(Device device, UpdateFailure.FailureReason reason)
        {
            Percentage = -1;
            new UpdateFailure(device, DownloadTime, reason).SendFailureCommand();
        }

        /// <summary>
        /// Reads the extension count and the module type of each extension from a package laid
        /// out as TwoStageDFUFileExtractor reads it; 0 extensions when it cannot be read.
        /// </summary>
        private static uint ReadPackageHeader(string file, out ushort[] moduleTypes)
        {
            moduleTypes = new ushort[0];
            try
            {
                using (BinaryReader bin = new BinaryReader(File.OpenRead(file)))
                {
                    bin.ReadBytes(5 * 4 + 32);
                    uint count = bin.ReadUInt32();
                    moduleTypes = new ushort[count];
                    for (uint i = 0; i < count; i++)
                    {
                        bin.ReadBytes(2 * 4);
                        uint payloadLength = bin.ReadUInt32();
                        bin.ReadBytes(4 + 32);
                        moduleTypes[i] = (ushort)(bin.ReadUInt32() & ModuleTypeCheck.MODULE_TYPE_MASK);
                        uint oddOrEven = bin.ReadUInt32();
                        bin.BaseStream.Seek(oddOrEven != TwoStageDFUWrapper.TwoStageDFUFileExtractor.EXTENSION_EVEN ? payloadLength - 1 : payloadLength, SeekOrigin.Current);
                    }
                    return count;
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Unable to read package header: " + e.Message);
                return 0;
            }
        }
    }
}

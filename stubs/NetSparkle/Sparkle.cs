// Stand-in for the AppLimit.NetSparkle library: reads a Sparkle-style appcast, compares its newest
// sparkle:version with the program's version and downloads the enclosure. The vendor's installer is not run.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace AppLimit.NetSparkle
{
    public enum nNextUpdateAction { performUpdateUnattended, prohibitUpdate }

    public class NetSparkleAppCastItem
    {
        public Version Version;
        public string DownloadLink;
    }

    public class UpdateDetectedEventArgs : EventArgs
    {
        public nNextUpdateAction NextAction;
        public NetSparkleAppCastItem LatestVersion;
    }

    public class Sparkle
    {
        private static readonly XNamespace sparkleNs = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        private readonly string appcastUrl;
        private readonly Version currentVersion;
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private volatile bool stopLoop;

        public string TempFolder = Path.GetTempPath();
        public event EventHandler<UpdateDetectedEventArgs> UpdateDetected;

        public Sparkle(string appcastUrl, Version currentVersion)
        {
            this.appcastUrl = appcastUrl;
            this.currentVersion = currentVersion;
        }

        public void StartLoop(TimeSpan firstCheck, TimeSpan interval)
        {
            stopLoop = false;
            var loop = new Thread(() =>
            {
                wake.WaitOne(firstCheck);
                while (!stopLoop)
                {
                    try { CheckForUpdate(); } catch (Exception) { }
                    wake.WaitOne(interval);
                }
            });
            loop.IsBackground = true;
            loop.Start();
        }

        public void StopLoop()
        {
            stopLoop = true;
            wake.Set();
        }

        public bool IsUpdateRequired(out NetSparkleAppCastItem latest)
        {
            string xml;
            using (var web = new WebClient())
                xml = web.DownloadString(appcastUrl);
            latest = XDocument.Parse(xml).Descendants("item").Select(i => i.Element("enclosure"))
                .Where(e => e != null)
                .Select(e => new NetSparkleAppCastItem { Version = new Version((string)e.Attribute(sparkleNs + "version")), DownloadLink = (string)e.Attribute("url") })
                .OrderByDescending(i => i.Version).FirstOrDefault();
            return latest != null && latest.Version > currentVersion;
        }

        /// <summary>Raises UpdateDetected when the appcast offers a newer version; unless the handler
        /// prohibits it, goes on with the update by itself.</summary>
        public void CheckForUpdate()
        {
            NetSparkleAppCastItem latest;
            if (!IsUpdateRequired(out latest))
                return;
            var e = new UpdateDetectedEventArgs { NextAction = nNextUpdateAction.performUpdateUnattended, LatestVersion = latest };
            UpdateDetected?.Invoke(this, e);
            if (e.NextAction != nNextUpdateAction.prohibitUpdate)
                InstallUpdate(latest);
        }

        /// <summary>Downloads the enclosure into TempFolder and returns its path. The real library would
        /// then start the vendor's installer; the stand-in cannot, so the file is only fetched.</summary>
        public string InstallUpdate(NetSparkleAppCastItem item)
        {
            Directory.CreateDirectory(TempFolder);
            string file = Path.Combine(TempFolder, Path.GetFileName(new Uri(item.DownloadLink).LocalPath));
            using (var web = new WebClient())
                web.DownloadFile(item.DownloadLink, file);
            return file;
        }
    }
}

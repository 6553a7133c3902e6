using System;
using System.IO;
using System.Threading;
using AppLimit.NetSparkle;
using TelriZo.Properties;

namespace TelriZo
{
    /// <summary>
    /// Looks for a newer application version in the appcast and fetches it on request.
    /// </summary>
    public class ApplicationUpgrade
    {
        public static readonly string UpdateFolder = Path.Combine(Path.GetTempPath(), "TelriZoUpdate");
        private readonly Sparkle sparkle;
        private NetSparkleAppCastItem latest;
        // The owner's UI thread: its handler shows a balloon, which Mono draws only from that thread.
        private readonly SynchronizationContext ownerContext = SynchronizationContext.Current ?? new SynchronizationContext();

        public event EventHandler<UpdateDetectedEventArgs> OnApplicationUpdateFound;

        public ApplicationUpgrade(string appcastUrl)
        {
            sparkle = new Sparkle(appcastUrl, typeof(ApplicationUpgrade).Assembly.GetName().Version);
            sparkle.TempFolder = UpdateFolder;
            sparkle.UpdateDetected += (sender, e) =>
            {
                latest = e.LatestVersion;
                Logger.LogInfo("Application update found: version " + latest.Version);
                ownerContext.Send(state => OnApplicationUpdateFound?.Invoke(this, e), null);
            };
        }

        public void StartLooking()
        {
            // The first check waits a little so the owner can attach OnApplicationUpdateFound.
            sparkle.StartLoop(TimeSpan.FromSeconds(5), TimeSpan.FromHours(1));
        }

        public void StopLooking()
        {
            sparkle.StopLoop();
        }

        public void CheckForUpdate()
        {
            try
            {
                sparkle.CheckForUpdate();
            }
            catch (Exception ex)
            {
                Logger.LogError("ApplicationUpgrade.CheckForUpdate: " + ex.Message);
            }
        }

        /// <summary>
        /// Fetches the announced version and marks the update so the next start reports it.
        /// </summary>
        public void DoUpdateProcess()
        {
            if (latest == null)
                return;
            try
            {
                string file = sparkle.InstallUpdate(latest);
                Logger.LogInfo("Application update " + latest.Version + " fetched to " + file);
                Settings.Default.appUpdate = true;
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Logger.LogError("ApplicationUpgrade.DoUpdateProcess: " + ex.Message);
            }
        }
    }
}

/*
 * When the appUpdate setting is on and the update folder exists, deletes that folder with all its
 * contents. A failed delete is only logged.
 */
using System;
using System.IO;
using TelriZo;
using TelriZo.Properties;

namespace ZentatroSetupComplete
{
    public static class SparkComplete
    {
        /// <summary>
        /// After a completed application update, removes the files the update left behind.
        /// </summary>
        public static void CompleteZentatroCreationUpdate()
        {
            // Returns unless both conditions hold. The setting is not reset here, so each call
            // repeats the check.
            if (!Settings.Default.appUpdate || !Directory.Exists(ApplicationUpgrade.UpdateFolder))
                return;
            try
            {
                Directory.Delete(ApplicationUpgrade.UpdateFolder, true);
                Logger.LogInfo("Removed application update files in " + ApplicationUpgrade.UpdateFolder);
            }
            catch (Exception ex)
            {
                Logger.LogError("SparkComplete.CompleteZentatroCreationUpdate: " + ex.Message);
            }
        }
    }
}

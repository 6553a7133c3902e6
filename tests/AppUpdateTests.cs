/*
 * Checks the application update flow against appcasts written to temporary files. Upgrade builds
 * an ApplicationUpgrade whose feed offers the assembly's own version moved by a major step. Each
 * test subscribes to OnApplicationUpdateFound before CheckForUpdate, so the handler can set
 * NextAction. Whether the installer was fetched is read from Fetched inside UpdateFolder, which
 * Upgrade empties first.
 */
using System;
using System.IO;
using AppLimit.NetSparkle;
using Xunit;
using ZentatroSetupComplete;

namespace TelriZo.Tests
{
    public class AppUpdateTests
    {
        static readonly Version Own = typeof(ApplicationUpgrade).Assembly.GetName().Version;

        // An appcast offering Own with its major number moved by delta, whose enclosure is a local file.
        static ApplicationUpgrade Upgrade(int delta)
        {
            string dir = Path.Combine(Path.GetTempPath(), "AppUpdateTests");
            Directory.CreateDirectory(dir);
            string setup = Path.Combine(dir, "TelriZoSetup.msi");
            File.WriteAllText(setup, "installer");
            string appcast = Path.Combine(dir, "appcast" + delta + ".xml");
            File.WriteAllText(appcast, "<rss xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel><item>"
                + "<enclosure url=\"" + new Uri(setup) + "\" sparkle:version=\"" + (Own.Major + delta) + ".0.0.0\"/></item></channel></rss>");
            // Removing the folder keeps an installer fetched by an earlier test from making
            // Fetched exist.
            if (Directory.Exists(ApplicationUpgrade.UpdateFolder)) Directory.Delete(ApplicationUpgrade.UpdateFolder, true);
            return new ApplicationUpgrade(new Uri(appcast).ToString());
        }

        static string Fetched => Path.Combine(ApplicationUpgrade.UpdateFolder, "TelriZoSetup.msi");

        [Theory]
        [InlineData(1, true)]
        [InlineData(0, false)]
        [InlineData(-1, false)]
        public void OnlyANewerVersionIsAnnounced(int delta, bool announced)
        {
            var upgrade = Upgrade(delta);
            bool found = false;
            // prohibitUpdate keeps an announced update from going on to fetch the installer, so
            // only the announcement is tested.
            upgrade.OnApplicationUpdateFound += (s, e) => { found = true; e.NextAction = nNextUpdateAction.prohibitUpdate; };
            upgrade.CheckForUpdate();
            Assert.Equal(announced, found);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ProhibitUpdateKeepsTheUpdateFromGoingOn(bool prohibit)
        {
            var upgrade = Upgrade(1);
            upgrade.OnApplicationUpdateFound += (s, e) => { if (prohibit) e.NextAction = nNextUpdateAction.prohibitUpdate; };
            upgrade.CheckForUpdate();
            Assert.Equal(!prohibit, File.Exists(Fetched));
        }

        [Fact]
        public void DoUpdateProcessFetchesAndSparkCompleteCleansUp()
        {
            var settings = typeof(ApplicationUpgrade).Assembly.GetType("TelriZo.Properties.Settings");
            // The settings class is reached by reflection through its name, and appUpdate is set
            // to false on its static Default instance before the check runs.
            settings.GetProperty("appUpdate").SetValue(settings.GetProperty("Default").GetValue(null), false);
            var upgrade = Upgrade(1);
            upgrade.OnApplicationUpdateFound += (s, e) => e.NextAction = nNextUpdateAction.prohibitUpdate;
            upgrade.CheckForUpdate();
            upgrade.DoUpdateProcess();
            Assert.True(File.Exists(Fetched));
            SparkComplete.CompleteZentatroCreationUpdate();
            Assert.False(Directory.Exists(ApplicationUpgrade.UpdateFolder));
        }
    }
}

using System.Drawing;
using System.Globalization;
using System.Resources;

namespace TelriZo.Properties
{
    /// <summary>
    /// Strongly typed access to Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("TelriZo.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static string Battery => ResourceManager.GetString("Battery", Culture);
        internal static string Browse => ResourceManager.GetString("Browse", Culture);
        internal static string ClickHereToDownload => ResourceManager.GetString("ClickHereToDownload", Culture);
        internal static string Flash => ResourceManager.GetString("Flash", Culture);
        internal static string HideIconWhenInactive => ResourceManager.GetString("HideIconWhenInactive", Culture);
        internal static string LICENSE => ResourceManager.GetString("LICENSE", Culture);
        internal static string NewApplicationUpdate => ResourceManager.GetString("NewApplicationUpdate", Culture);
        internal static string PlugInToRestart => ResourceManager.GetString("PlugInToRestart", Culture);
        internal static string Product => ResourceManager.GetString("Product", Culture);
        internal static string Quit => ResourceManager.GetString("Quit", Culture);
        internal static string ReadingBattery => ResourceManager.GetString("ReadingBattery", Culture);
        internal static string Refresh => ResourceManager.GetString("Refresh", Culture);
        internal static string SuccessfulUpdate => ResourceManager.GetString("SuccessfulUpdate", Culture);
        internal static string TelriZo => ResourceManager.GetString("TelriZo", Culture);
        internal static string Title => ResourceManager.GetString("Title", Culture);
        internal static string UnplugAllowed => ResourceManager.GetString("UnplugAllowed", Culture);
        internal static string UpToDate => ResourceManager.GetString("UpToDate", Culture);
        internal static string Update => ResourceManager.GetString("Update", Culture);
        internal static string UpdateAvailable => ResourceManager.GetString("UpdateAvailable", Culture);
        internal static string UpdateAvailableCaps => ResourceManager.GetString("UpdateAvailableCaps", Culture);
        internal static string UpdateComplete => ResourceManager.GetString("UpdateComplete", Culture);
        internal static string UpdateInterrupted => ResourceManager.GetString("UpdateInterrupted", Culture);
        internal static string Version => ResourceManager.GetString("Version", Culture);
        internal static string VersionCaps => ResourceManager.GetString("VersionCaps", Culture);
        internal static string YouMayUnplugAtAnyTime => ResourceManager.GetString("YouMayUnplugAtAnyTime", Culture);
        internal static string ZentatroDevice => ResourceManager.GetString("ZentatroDevice", Culture);

        internal static Icon charging_1 => (Icon)ResourceManager.GetObject("charging_1", Culture);
        internal static Icon charging_2 => (Icon)ResourceManager.GetObject("charging_2", Culture);
        internal static Icon charging_3 => (Icon)ResourceManager.GetObject("charging_3", Culture);
        internal static Icon connected => (Icon)ResourceManager.GetObject("connected", Culture);
        internal static Icon connected_1 => (Icon)ResourceManager.GetObject("connected_1", Culture);
        internal static Icon connected_2 => (Icon)ResourceManager.GetObject("connected_2", Culture);
        internal static Icon connected_3 => (Icon)ResourceManager.GetObject("connected_3", Culture);
        internal static Icon connected_4 => (Icon)ResourceManager.GetObject("connected_4", Culture);
        internal static Icon connected_5 => (Icon)ResourceManager.GetObject("connected_5", Culture);
        internal static Icon connected_6 => (Icon)ResourceManager.GetObject("connected_6", Culture);
        internal static Icon connected_7 => (Icon)ResourceManager.GetObject("connected_7", Culture);
        internal static Icon connected_8 => (Icon)ResourceManager.GetObject("connected_8", Culture);
        internal static Icon connected_9 => (Icon)ResourceManager.GetObject("connected_9", Culture);
        internal static Icon connected_plus => (Icon)ResourceManager.GetObject("connected_plus", Culture);
        internal static Icon inactive => (Icon)ResourceManager.GetObject("inactive", Culture);
        internal static Icon updating_1 => (Icon)ResourceManager.GetObject("updating_1", Culture);
        internal static Icon updating_2 => (Icon)ResourceManager.GetObject("updating_2", Culture);
        internal static Bitmap arrow => (Bitmap)ResourceManager.GetObject("arrow", Culture);
        internal static Bitmap b_icon_about_win => (Bitmap)ResourceManager.GetObject("b_icon_about_win", Culture);
        internal static Bitmap empty => (Bitmap)ResourceManager.GetObject("empty", Culture);
        internal static Bitmap spin_grey => (Bitmap)ResourceManager.GetObject("spin_grey", Culture);
        internal static Bitmap spin_red => (Bitmap)ResourceManager.GetObject("spin_red", Culture);
    }
}

using System.Configuration;

namespace TelriZo.Properties
{
    /// <summary>
    /// User settings kept between runs (userSettings in App.config hold the defaults).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool autoHide
        {
            get { return (bool)this["autoHide"]; }
            set { this["autoHide"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool appUpdate
        {
            get { return (bool)this["appUpdate"]; }
            set { this["appUpdate"] = value; }
        }
    }
}

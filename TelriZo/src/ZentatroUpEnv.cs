/*
 * Exposes four configuration values as properties that read appSettings again on every access.
 */
using System.Configuration;

namespace ZentatroUpConfig
{
    /// <summary>
    /// Service addresses, read from appSettings of TelriZo.exe.config.
    /// </summary>
    public static class ZentatroUpEnv
    {
        public static string ServiceURL { get { return Setting("ServiceURL"); } }
        public static string SparkleServer { get { return Setting("SparkleServer"); } }
        public static string WebClientURL { get { return Setting("WebClientURL"); } }
        public static string ServerType { get { return Setting("ServerType"); } }

        private static string Setting(string key)
        {
            // A missing key gives an empty string rather than null, so ServiceURL.TrimEnd in
            // ZentatroHttpPostImpl does not throw on it.
            return ConfigurationManager.AppSettings[key] ?? "";
        }
    }
}

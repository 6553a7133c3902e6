/*
 * Produces the members that every request body built in this code starts with: application name
 * and version, OS version string, a 64-bit flag and the UI culture name.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace TelriZo
{
    public class SystemInformationAnalys
    {
        /// <summary>
        /// Bare JSON members without braces; callers add "{ " and the members that follow.
        /// </summary>
        public string SystemInfoJsonFormat()
        {
            // Strings are quoted and escaped by JsonConvert.ToString, while os_64bit is a quoted
            // "1" or "0". The culture name is, for example, "en-US", or an empty string for the
            // invariant culture.
            return "\"app_name\": " + JsonConvert.ToString(AppInfo.Name) +
                   ", \"app_version\": " + JsonConvert.ToString(AppInfo.Version) +
                   ", \"os_version\": " + JsonConvert.ToString(Environment.OSVersion.VersionString) +
                   ", \"os_64bit\": \"" + Convert.ToUInt16(Environment.Is64BitOperatingSystem) +
                   "\", \"language\": " + JsonConvert.ToString(CultureInfo.CurrentUICulture.Name);
        }
    }
}

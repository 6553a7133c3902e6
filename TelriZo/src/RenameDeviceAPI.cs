/*
 * Posts a rename report to the DeviceRename route. ZentatroHttpPostImpl also appends the serial to
 * the URL. The reply is ignored, and any exception is only logged.
 */
using System;
using Newtonsoft.Json;

namespace TelriZo
{
    public static class RenameDeviceAPI
    {
        /// <summary>
        /// Reports a rename (restore = a name put back after a flash). Errors are only logged.
        /// </summary>
        public static void Report(bool success, string name, string serial, string token, bool restore)
        {
            string request = "{ " + new SystemInformationAnalys().SystemInfoJsonFormat();
            // Only the name goes through JsonConvert.ToString, which adds the quotes and escapes
            // it. The flags are sent as quoted "1" or "0", so success true gives "success": "1".
            request += ", \"device_serial\": \"" + serial + "\", \"token_device\": \"" + token +
                       "\", \"device_name\": " + JsonConvert.ToString(name) + ", \"success\": \"" + Convert.ToUInt16(success) +
                       "\", \"restore\": \"" + Convert.ToUInt16(restore) + "\" }";
            try
            {
                new ZentatroHttpPostImpl().GetResponseJSON(HttpRequestType.DeviceRename, request, serial, ZentatroContentType.JsonFormat);
            }
            catch (Exception ex)
            {
                Logger.LogError("RenameDeviceAPI.Report: " + ex.Message);
            }
        }
    }
}

/*
 * Posts the device's identity and current firmware to the FirmwareCheck route through the
 * ZentatroHttpPost given at construction. It keeps the Firmware that
 * GetLatestFirmwareData.GetResponse extracts from the reply. GetFirmware returns the result of the
 * last FirmwareAvailable call, or null before any call or after a failed one.
 */
using System;
using Newtonsoft.Json.Linq;

namespace TelriZo
{
    /// <summary>
    /// Asks the service for the latest firmware of a registered device.
    /// </summary>
    public class ZentatroDeviceFirmwareCheck
    {
        /// <summary>
        /// Any ZentatroHttpPost implementation works here; the other request classes in this code
        /// create ZentatroHttpPostImpl themselves.
        /// </summary>
        private ZentatroHttpPost zentatroHttpPost;
        private Device device;
        private Firmware firmware;

        public ZentatroDeviceFirmwareCheck(ZentatroHttpPost httpPost, Device dev)
        {
            zentatroHttpPost = httpPost;
            device = dev;
        }

        public bool FirmwareAvailable()
        {
            string request = "{ " + new SystemInformationAnalys().SystemInfoJsonFormat();
            request += ", \"token_device\": \"" + device.GetToken() + "\", \"device_serial\": \"" + device.deviceSerial +
                       "\", \"product_id\": \"" + device.productId + "\", \"firmware_id\": \"" + device.currentFirmwareId +
                       "\", \"firmware_version\": \"" + device.firmwareVersion + "\", \"codename\": \"" + device.CodeName + "\" }";
            // Reset first, so a failed call cannot leave the firmware of an earlier call behind.
            firmware = null;
            try
            {
                JObject reply = zentatroHttpPost.GetResponseJSON(HttpRequestType.FirmwareCheck, request, device.deviceSerial, ZentatroContentType.JsonFormat);
                Logger.LogInfo("Response to firmware check: " + reply.ToString());
                firmware = GetLatestFirmwareData.GetResponse(reply);
            }
            catch (Exception ex)
            {
                Logger.LogError("FirmwareAvailable: " + ex.Message);
            }
            // True only when the reply parsed into a firmware. A network exception, or an
            // exception while parsing the reply, gives false.
            return firmware != null;
        }

        public Firmware GetFirmware()
        {
            return firmware;
        }
    }
}

using System;
using Newtonsoft.Json.Linq;

namespace TelriZo
{
    /// <summary>
    /// Asks the service for the latest firmware of a registered device.
    /// </summary>
    public class ZentatroDeviceFirmwareCheck
    {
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
            firmware = null;
            try
            {
                JObject reply = zentatroHttpPost.GetResponseJSON(HttpRequestType.FirmwareCheck, request, device.deviceSerial, ZentatroContentType.JsonFormat);
                Logger.LogInfo("Response to firmware check: " + reply.ToString());
                JToken fw = reply["data"]["product_firmware"];
                if (reply["code"].ToString() == "200" && fw.HasValues)
                {
                    firmware = new Firmware(Text(fw, "firmware_id"), null, Text(fw, "firmware_created"), null,
                                            Text(fw, "firmware_description"), Text(fw, "firmware_version_major"),
                                            Text(fw, "firmware_version_minor"), Text(fw, "firmware_version_revision"), null,
                                            Text(fw, "firmware_file_url"), null, null, null, null, Text(fw, "firmware_codename"));
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("FirmwareAvailable: " + ex.Message);
            }
            return firmware != null;
        }

        public Firmware GetFirmware()
        {
            return firmware;
        }

        private static string Text(JToken token, string name)
        {
            return token[name].ToString();
        }
    }
}

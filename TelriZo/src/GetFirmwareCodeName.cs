using System;
using Newtonsoft.Json.Linq;

namespace TelriZo
{
    /// <summary>
    /// Asks the service for the firmware code name of the device's product id and firmware version.
    /// </summary>
    class GetFirmwareCodeName
    {
        private Device device;
        private ZentatroHttpPost zentatroHttpPost;

        public GetFirmwareCodeName(ZentatroHttpPost httpPost, Device d)
        {
            device = d;
            zentatroHttpPost = httpPost;
        }

        /// <summary>
        /// Private function for actually sending the request to the web service and obtaining a response.
        /// This will make a request to GetCodename API.
        /// </summary>
        /// <returns>string the response of the web service in JSON notation</returns>
        private JObject CheckCodename()
        {
            Logger.LogDebug("In Checkcodename before sending the request");

            string request = @"{ ";
            request += new SystemInformationAnalys().SystemInfoJsonFormat();
            request += ", \"product_id\": \"" + device.productId + "\", \"firmware_version\": \"" + device.firmwareVersion + "\" }";
            JObject result = new JObject();

            Logger.LogDebug("Right before try catch for sending the request");

            try
            {
                Logger.LogInfo("Checking codename with request: " + request);
                // note that all checks in Device should already have been done
                result = zentatroHttpPost.GetResponseJSON(
                    HttpRequestType.GetCodeName,
                    request,
                    "",         // This is a product level request, so we don't need to pass in the device serial
                    ZentatroContentType.JsonFormat
                    );
            }
            catch (Exception e)
            {
                Logger.LogError("Exception in GetFirmwareCodeName.CheckCodeName: " + e.Message);
            }

            return result;
        }

        public string GetTheCodeName()
        {
            Logger.LogDebug("In FirmwareAvailable() function, before CheckFirmware() function");

            return CodenameCheckForResponse(CheckCodename());
        }

        /// <summary>
        /// Private function for checking the JSON sent from the API call to check firmware.
        /// This function makes sure that the firmware codename is valid.
        /// </summary>
        /// <param name="responseJson"> the json string to be checked by index</param>
        /// <returns>string the firmware codename, or empty if not found</returns>
        private string CodenameCheckForResponse(JObject responseJson)
        {
            // Returns an empty string on any non-200 code, a missing field or a null response. A
            // missing "code" key throws, and that is logged.
            string codename = "";
            try
            {
                if (responseJson != null)
                {
                    if (responseJson["code"].ToString().Replace("\"", "") == "200")
                    {
                        // Replace strips the quotes that JToken.ToString adds around string
                        // values.
                        codename = responseJson["data"]["firmware_codename"].ToString().Replace("\"", "");
                    }

                    Logger.LogInfo("Response to check firmware: " + responseJson.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("CodenameCheckForResponse exception occured: " + ex.Message);
            }
            return codename;
        }
    }
}

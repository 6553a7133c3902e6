/*
 * Reports a finished firmware update to the server. RegisterNewFirmware joins a system-information
 * JSON fragment with the device token, serial, new firmware version, recovery flag and duration,
 * then posts the result as an UpdateComplete request.
 */
using System;

namespace TelriZo
{
    class DeviceFirmwareCreate
    {
        private Device device;
        private ZentatroHttpPost zentatroHttpPost;
        private int elapsedTime;

        public DeviceFirmwareCreate(ZentatroHttpPost httpPost, Device dev, int elapsed)
        {
            device = dev;
            zentatroHttpPost = httpPost;
            elapsedTime = elapsed;
        }


        public void RegisterNewFirmware()
        {
            string jsonArgs = "{ ";
            jsonArgs += new SystemInformationAnalys().SystemInfoJsonFormat();
            // Every value is sent as a JSON string, with RecoveryDFU converted to "0" or "1".
            // LatestFirmware must be set, because this line runs outside the try.
            jsonArgs += ", \"token_device\": \"" + device.GetToken() + "\", \"device_serial\": \"" +
                        device.deviceSerial + "\", \"firmware_version\": \"" + device.LatestFirmware.VersionString() +
                        "\", \"dfu_recovery\": \"" + Convert.ToUInt16(device.RecoveryDFU) + "\", \"duration\": \"" +
                        elapsedTime + "\" }";

            Logger.LogInfo("Sending update complete API to server with parameters: \n" + jsonArgs);
            try
            {
                // The response is ignored and any exception is logged at debug level, so a failed
                // report never reaches the caller.
                zentatroHttpPost.GetResponseJSON(HttpRequestType.UpdateComplete, jsonArgs, null, ZentatroContentType.JsonFormat);
            }
            catch (Exception ex)
            {
                Logger.LogDebug(ex.Message);
            }
            
        }
    }
}

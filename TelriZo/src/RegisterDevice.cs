/*
 * Builds a registration body from the system information, the device token, serial, product id,
 * firmware version and app token. It posts the body to the DeviceRegister route and maps the
 * reply's data.status text onto DeviceRegistrationStatus.
 */
using System;
using Newtonsoft.Json.Linq;

namespace TelriZo
{
    /// <summary>
    /// Member names must match the status strings of the reply exactly, since Enum.TryParse is
    /// called without ignoreCase.
    /// </summary>
    public enum DeviceRegistrationStatus
    {
        REGISTERED,
        ALREADY_REGISTERED,
        INVALID_TOKEN,
        INVALID_MAC_ADDRESS,
        FAILED
    }

    public class RegisterDevice
    {
        /// <summary>
        /// Registers the device with the service; the answer is the status the service names,
        /// FAILED when there is none.
        /// </summary>
        public DeviceRegistrationStatus RegisterZentatroDevice(Device device)
        {
            // SystemInfoJsonFormat returns bare members, so the opening brace is added here and
            // the closing one at the end of the next statement.
            string request = "{ " + new SystemInformationAnalys().SystemInfoJsonFormat();
            request += ", \"token_device\": \"" + device.GetToken() + "\", \"device_serial\": \"" + device.deviceSerial +
                       "\", \"product_id\": \"" + device.productId + "\", \"firmware_version\": \"" + device.firmwareVersion +
                       "\", \"token_app\": \"" + UniqueId.AppToken() + "\" }";
            // FAILED stays when the post throws. It also stays when data or status is missing,
            // since ToString on the null token throws into the catch.
            DeviceRegistrationStatus status = DeviceRegistrationStatus.FAILED;
            try
            {
                JObject reply = new ZentatroHttpPostImpl().GetResponseJSON(HttpRequestType.DeviceRegister, request, device.deviceSerial, ZentatroContentType.JsonFormat);
                if (!Enum.TryParse(reply["data"]["status"].ToString(), out status))
                {
                    // On failure TryParse sets status to the default value, REGISTERED (0), so
                    // FAILED has to be assigned again.
                    status = DeviceRegistrationStatus.FAILED;
                }
                Logger.LogInfo("Device registration: " + reply.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogError("RegisterZentatroDevice: " + ex.Message);
            }
            return status;
        }
    }
}

/*
 * Holds the device, a duration and a reason from construction. SendFailureCommand then builds a
 * JSON body and posts it to the UpdateFailure route. Device members are added only when a device
 * was given, while the app token, reason and duration are always sent. The body is logged before
 * sending, and an exception from the post is logged and not rethrown.
 */
using System;

namespace TelriZo
{
    /// <summary>
    /// Reports a failed update to the service. The device may be null.
    /// </summary>
    public class UpdateFailure
    {
        /// <summary>
        /// Sent by name, so a member such as DFUTimeout becomes the reason string. Renaming a
        /// member changes what the service receives.
        /// </summary>
        public enum FailureReason
        {
            PackageInvalid,
            FileDownloadFailed,
            HandshakeFailed,
            ReenumerationTimeout,
            DFUTimeout,
            DFUFinalizingFailed,
            DFUDownloadingFailed,
            DFUPreparingFailed,
            PWPutMSPtoDFUFailed,
            PWHandleTimeout
        }

        private Device device;
        /// <summary>
        /// Sent unchanged as a quoted decimal string; the caller decides its unit.
        /// </summary>
        private long duration;
        private FailureReason reason;

        public UpdateFailure(Device dev, long duration, FailureReason reason)
        {
            device = dev;
            this.duration = duration;
            this.reason = reason;
        }

        public void SendFailureCommand()
        {
            string request = "{ " + new SystemInformationAnalys().SystemInfoJsonFormat();
            if (device != null)
            {
                request += ", \"token_device\": \"" + device.GetToken() + "\", \"device_serial\": \"" + device.deviceSerial +
                           "\", \"product_id\": \"" + device.productId + "\", \"firmware_version\": \"" + device.firmwareVersion + "\"";
            }
            // With reason HandshakeFailed and duration 1500, this appends "reason":
            // "HandshakeFailed", "duration": "1500" and closes the object.
            request += ", \"token_app\": \"" + UniqueId.AppToken() + "\", \"reason\": \"" + reason + "\", \"duration\": \"" + duration + "\" }";
            // With no device the id is null, so ZentatroHttpPostImpl posts to the bare route
            // without a serial segment.
            string serial = device != null ? device.deviceSerial : null;
            Logger.LogInfo("Sending update failure: " + request);
            try
            {
                new ZentatroHttpPostImpl().GetResponseJSON(HttpRequestType.UpdateFailure, request, serial, ZentatroContentType.JsonFormat);
            }
            catch (Exception ex)
            {
                Logger.LogError("SendFailureCommand: " + ex.Message);
            }
        }
    }
}

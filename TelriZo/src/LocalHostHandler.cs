/*
 * Serves a local HTTP endpoint that a web page uses to list connected devices, rename them, start
 * firmware updates and poll their progress. HandleRequest adds the CORS headers to every response.
 * It passes POST requests from an accepted origin to HandlePost, which sends its own reply, and
 * collects GET and OPTIONS replies in a text writer that it sends as one buffer. Both paths read
 * the device list from the availability manager's cache. GET routes share the download and DFU
 * managers' Percentage values: the update route resets and sets them, and the status route reads
 * them back on later polls. Update and app-download requests are handed on through the two events.
 */
using System.Text;
using HybridDSP.Net.HTTP;
using Newtonsoft.Json;
using System.IO;
using System.Diagnostics;
using System;
using System.Linq;
using System.Web;

namespace TelriZo
{
    public class LocalHostHandler : IHTTPRequestHandler
    {
        /// <summary>
        /// Raised with the device serial when a /devices/{serial}/update request with an Origin
        /// passes the battery check, before any download is attempted.
        /// </summary>
        public event ReceivedGetRequest OnReceivedUpdateRequest;
        private DeviceAvailabilityManager deviceAvailabilityManager;
        private DownloadManager downloadManager;
        /// <summary>
        /// True while a newer app is available. /devices reports it inverted as upToDate, and
        /// SetAppUpdateAvailable can change it at any time.
        /// </summary>
        private bool appUpdate;
        private DFUManager dfuManager;
        private string serverValue;
        /// <summary>
        /// Shared with the constructor's caller. It is restarted on every /devices/status poll and
        /// never read in this class.
        /// </summary>
        private Stopwatch watch = null;
        private string appVersion;
        /// <summary>
        /// Raised with no arguments for GET /updateapp when the request carries a non-empty Origin.
        /// </summary>
        public event ReceivedAppRequest OnDownloadApp;

        /// <summary>
        /// The Constructor of the class LocalHostHandler
        /// </summary>
        /// <param name="deviceAvailibilityManager">The DeviceAvailibilityManager</param>
        /// <param name="appUpdate">A boolean representing whether or not there are updates to the app</param>
        /// <param name="dfuManager">The DFUManager</param>
        public LocalHostHandler(DeviceAvailabilityManager deviceAvailabilityManager, DownloadManager downloadManager, bool appUpdate, DFUManager dfuManager, Stopwatch watch)
        {
            this.deviceAvailabilityManager = deviceAvailabilityManager;
            this.downloadManager = downloadManager;
            this.appUpdate = appUpdate;
            this.dfuManager = dfuManager;
            this.watch = watch;
            // Version and server type are read once here, so every later reply reports the values
            // from construction time.
            this.appVersion = AppInfo.Version;
            this.serverValue = ZentatroUpConfig.ZentatroUpEnv.ServerType;
        }
        public void SetAppUpdateAvailable(bool update)
        {
            Logger.LogDebug("In LocalHostHandler.SetAppUpdateAvailable");
            // Takes effect on the next /devices request, which reads this flag each time.
            this.appUpdate = update;
        }
        public void HandleRequest(HTTPServerRequest request, HTTPServerResponse response)
        {
            Logger.LogChatty("Entering LocalHostHandler.HandleRequest");

            // Headers are added before the try, so every reply carries the CORS headers, including
            // one that ends in the catch.
            SetHeaders(response);     
            try
            {

                if (request.Method == "POST")
                {                    
                    if (isOriginValid(request))
                    {
                        // HandlePost sends its own buffer, so the POST path never uses the text
                        // writer below.
                        HandlePost(request, response);

                    }
                }
                else
                {
                       
                    Logger.LogChatty("LocalHostHandler using Stream and TextWriter");
                    using (TextWriter tw = new StringWriter())
                    {

                        // Any method other than GET or OPTIONS reaches SendBuffer with an empty
                        // writer, so its body is empty.
                        if (request.Method == "GET")
                        {

                            Logger.LogChatty("LocalHostHandler: this is a GET");
                            DoTheResponseForGet(request, response, tw);


                        }
                        else if (request.Method == "OPTIONS") {

                            Logger.LogChatty("LocalHostHandler: this is an OPTIONS");
               
                            tw.WriteLine("No device found");
                        }
                        // Sent once the status is known: a status set after Send() would not reach the client.
                        response.SendBuffer(Encoding.UTF8.GetBytes(tw.ToString()), "application/json");
                    }
                }

                
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not its stack trace.
                Logger.LogError("Exception in LocalHostHandler.HandleRequest: " + ex.Message);
                response.Status = HTTPServerResponse.HTTPStatus.InternalServerError;
            }
            Logger.LogChatty("Exiting LocalHostHandler.HandleRequest");

        }

        /// <summary>
        /// Renames the device whose serial appears in the URI /devices/{serial}/newname. The match
        /// is exact and case-sensitive, unlike the lowercased GET routes. The body is expected as
        /// device_name=value, URL-encoded.
        /// </summary>
        private void HandlePost(HTTPServerRequest request, HTTPServerResponse response)
        {
            Logger.LogChatty("Entering HandlePost");
            // The cached list is used, so a device not yet in the cache cannot be renamed.
            JSonPack jsonPack = deviceAvailabilityManager.cachedDevicesAsJSON();
            string jsonString = "";
            if (jsonPack != null && jsonPack.devices != null)
            {
                foreach (PackDevice device in jsonPack.devices)
                {
                    if (request.URI == "/devices/" + device.device.deviceSerial + "/newname")
                    {

                        string deviceName;
                        using (Stream requestStream = request.GetRequestStream())
                        using (StreamReader streamReader = new StreamReader(requestStream, Encoding.UTF8))
                        {
                            string reqString = streamReader.ReadToEnd();
                            // A body without the field renames to the empty name, which is refused.
                            if (!reqString.StartsWith("device_name="))
                            {
                                reqString = "device_name=";
                            }
                            // The cut keeps at most MAX_NEWNAME_SYMBOLS characters of the raw
                            // body, prefix included. Example: device_name=My%20Phones is 23
                            // characters, so 11 characters from index 12 give My%20Phones. A
                            // 250-character body is cut to 192, keeping 180 after the prefix.
                            int size = reqString.Length;
                            if (reqString.Length > MAX_NEWNAME_SYMBOLS)
                            {
                                size = MAX_NEWNAME_SYMBOLS;
                            }
                            deviceName = reqString.Substring("device_name=".Length, size - "device_name=".Length);
                            streamReader.Close();
                            requestStream.Close();
                        }

                        // Decoding happens after the cut, so the limit counts encoded characters:
                        // %20 uses three of the 180 but becomes one space, and + also becomes a
                        // space.
                        deviceName = System.Web.HttpUtility.UrlDecode(deviceName);

                        // SetDeviceName reports whether the rename took. Its result picks the
                        // reply and is passed to the report below.
                        bool changed = deviceAvailabilityManager.SetDeviceName(deviceName, device.device.deviceSerial);
                        // The success body is a JSON object built by hand, made of the system
                        // information fragment followed by a code field. The failure body is plain
                        // text.
                        string responseChange = "{ ";
                        SystemInformationAnalys systemInfo = new SystemInformationAnalys();
                        responseChange += systemInfo.SystemInfoJsonFormat();

                        if (changed)
                        {
                            responseChange += ", \"code\":\"200\"}";
                            jsonString = responseChange;
                            response.StatusAndReason = HTTPServerResponse.HTTPStatus.OK;
                            Logger.LogInfo("Device name changed with variables: \n" + responseChange);
                        }
                        else
                        {
                            jsonString = "Error changing name";
                            response.StatusAndReason = HTTPServerResponse.HTTPStatus.NotFound;
                            Logger.LogError(jsonString);
                        }
                        // The outcome is reported for success and failure alike, together with the
                        // device's token.
                        RenameDeviceAPI.Report(changed, deviceName, device.device.deviceSerial, device.device.GetToken(), false);
                    }

                }
            }

            // Sent once after the loop with content type text, so the body is empty when no cached
            // device matched the URI.
            response.SendBuffer(Encoding.UTF8.GetBytes(jsonString), "text");
            Logger.LogChatty("Exiting HandlePost");
        }

        /// <summary>
        /// Check if this is the web app notifying that the deviceAvailabilityManager should download new firmware
        /// or if this is an external actor.
        /// Check if the request comes in from the updater webpage or from the consumer website,
        /// To make sure no hacking commands come in on IP and port
        /// </summary>
        /// <param name="request">HTTPServerRequest</param>
        /// <returns>true if origin is valid</returns> 
        private bool isOriginValid(HTTPServerRequest request)
        {
            // Each entry is compared whole with the Origin header using string Equals, which is
            // ordinal and case-sensitive. A different scheme, letter case or port, or a trailing
            // slash, does not match.
            string[] validOriginsServers = {  "http://www.vendor.example",
                                              "http://aum-bnd.vendor.example",
                                              "http://auto.api.vendor.example",
                                              "http://int.api.vendor.example",
                                              "http://vendor.example",
                                              "http://beta.api.vendor.example",
                                              "http://dev-bnd.vendor.example",
                                              "http://dev.api.vendor.example",
                                              "http://sqa.api.vendor.example",
                                              "http://uat.api.vendor.example",
                                              "http://up-dev.api.vendor.example",
                                              "http://up-sqa.api.vendor.example",
                                              "http://up-stg.api.vendor.example",
                                              "http://up-beta.api.vendor.example",
                                              "http://up-auto.api.vendor.example",
                                              "http://usw-up-int.api.vendor.example",
                                              "http://usw-up-dev.api.vendor.example",
                                              "http://usw-up-sqa.api.vendor.example",
                                              "http://usw-up-stg.api.vendor.example",
                                              "http://usw-up-beta.api.vendor.example",
                                              "https://admin.api.vendor.example",
                                              "https://aum-bnd.vendor.example",
                                              "https://int.api.vendor.example",
                                              "https://auto.api.vendor.example",
                                              "https://beta.api.vendor.example",
                                              "https://dev-bnd.vendor.example",
                                              "https://dev.api.vendor.example",
                                              "https://sqa.api.vendor.example",
                                              "https://stg-admin.api.vendor.example",
                                              "https://stg.api.vendor.example",
                                              "https://uat.api.vendor.example",
                                              "https://usw-up-int.api.vendor.example",
                                              "https://usw-up-dev.api.vendor.example",
                                              "https://usw-up-sqa.api.vendor.example",
                                              "https://usw-up-stg.api.vendor.example",
                                              "https://usw-up-beta.api.vendor.example",
                                              "http://stg.vendor.example",
                                              "https://stg.vendor.example",
                                              "https://www.vendor.example",
                                              "https://tempo.api.vendor.example",
                                              "http://your.vendor.example",
                                              "https://your.vendor.example"
                                         };

            string[] found = Array.FindAll(validOriginsServers, s => s.Equals(request.Origin));


            // An empty Origin is accepted and logged as a localhost request.
            if (request.Origin.Length == 0)
            {
                Logger.LogInfo("request from localhost made");
                return true;
            }
            else if (found.Length != 0)
            {
                return true;
            }
            else
            {
                Logger.LogInfo("request from invalid domain " + request.Origin);
                return false;
            }
        }

        /// <summary>
        /// Builds the GET reply into tw, and the caller sends it. Routes are compared against the
        /// lowercased URI. A URI that matches no route leaves jsonString empty, so an empty line is
        /// written.
        /// </summary>
        private void DoTheResponseForGet(HTTPServerRequest request, HTTPServerResponse response, TextWriter tw)
        {
            Logger.LogChatty("Entering DoTheResponseForGet");

            Logger.LogChatty("DoTheResponseForGet: the request is " + request.URI.ToLower());

            string jsonString = "";
            if (!isOriginValid(request))
            {
                // Returns before writing anything, so HandleRequest sends an empty body for a
                // refused origin.
                return;
            }

            Logger.LogChatty("DoTheResponseForGet: getting jsonPack");
            // Read once and used both for /devices and for the per-device update routes below.
            JSonPack jsonPack = deviceAvailabilityManager.cachedDevicesAsJSON();


            Logger.LogChatty("DoTheResponseForGet: handling request");
            // Only the vendor's pages, whose requests carry their Origin, may start an update; a
            // request without one may come from any site.
            if (request.URI.ToLower() == "/updateapp" && request.Origin.Length != 0)
            {
                Logger.LogInfo("Received updateapp");
                // With no subscriber the request is still accepted, and the reply is an empty line
                // either way.
                if (OnDownloadApp != null)
                    OnDownloadApp();

            }
            else if (request.URI.ToLower() == "/devices")
            {
                Logger.LogChatty("DoTheResponseForGet: entering /devices block");

                // Example: appUpdate false gives upToDate 1, and a pending app update gives 0.
                int UpToDate = (this.appUpdate == false ? 1 : 0);
                jsonPack.upToDate = UpToDate;
                jsonPack.server = serverValue;
                if (jsonPack != null && jsonPack.devices != null)
                {

                    // The reply is serialized from the separate private view of the cache, not
                    // from jsonPack, so it gets its own upToDate, server and appVersion.
                    JSonPackPrivate privateDevices = deviceAvailabilityManager.cachedDevicesAsJsonPrivate();

                    privateDevices.upToDate = UpToDate;
                    
                    // dfuStat is set to 1 only when both managers agree a device is in DFU.
                    // Otherwise it keeps the value the private pack already holds.
                    if (dfuManager.DeviceExistInDfu && deviceAvailabilityManager.DeviceInDfu != null)
                    {
                        privateDevices.dfuStat = 1;
                    }
                    privateDevices.server = serverValue;
                    privateDevices.appVersion = appVersion;

                    jsonString = JsonConvert.SerializeObject(privateDevices);

                }
                else
                {
                    // Fallback body when the cache has no device list: an empty array plus the
                    // same upToDate value.
                    jsonString = "{\"devices\":[],\"upToDate\":" + UpToDate.ToString() + "}";

                }
                Logger.LogChatty("DoTheResponseForGet: jsonString is " + jsonString);


                Logger.LogChatty("DoTheResponseForGet: exiting /devices block");

            } 
            else
            {
                // reportstatus and status are separate checks, not else-if, and the device loop
                // below still runs after them. Each writes jsonString only when its own URI
                // matches.
                if (request.URI.ToLower() == "/devices/reportstatus")
                {

                    Logger.LogChatty("DoTheResponseForGet: entering /devices/reportstatus block");
                    if (dfuManager.DeviceExistInDfu && deviceAvailabilityManager.DeviceInDfu != null)
                    {
                        // productId comes from the device the availability manager holds in DFU.
                        // dfuStat and productId are sent as JSON strings.
                        jsonString = "{\"dfuStat\": \"1\", \"productId\": \"" + deviceAvailabilityManager.DeviceInDfu.GetHIDProductId() + "\" , \"server\": \"" + serverValue + "\"}";
                    }
                    else
                    {
                        jsonString = "{\"dfuStat\": \"0\", \"productId\": \"\" " + ",\"server\": \"" + serverValue + "\"}";
                    }
                    Logger.LogChatty("DoTheResponseForGet: jsonString is " + jsonString);

                    Logger.LogChatty("DoTheResponseForGet: exiting /devices/reportstatus block");

                }
                if (request.URI.ToLower() == "/devices/status")
                {
                    Logger.LogChatty("DoTheResponseForGet: entering /device/status block");
                    watch.Restart();
                    jsonString = "{\"message\":\"No download in progress\"}";
                    // -1 marks a failure and is checked first, so it wins over any DFU progress.
                    // The DFU value is then forced to DFU_FAILURE_PERCENTAGE so both numbers
                    // report the failure.
                    if (downloadManager.Percentage == -1)
                    {
                        dfuManager.Percentage = DFUManager.DFU_FAILURE_PERCENTAGE;
                        Logger.LogDebug(string.Format("Device Status: Download = {0}%", downloadManager.Percentage));
                        jsonString = "{\"deviceStatus\": ";
                        jsonString = jsonString + "{\"downloadPercent\": \"" + downloadManager.Percentage.ToString();
                        jsonString = jsonString + "\", \"upgradePercent\": \"" + dfuManager.Percentage.ToString() + "\"}}";

                    }
                    else if (downloadManager.Percentage != 0 && dfuManager.Percentage == 0)
                    {
                        // Reached while downloading and before DFU starts. Example: download 45
                        // and DFU 0 give {"deviceStatus": {"downloadPercent": "45",
                        // "upgradePercent": "0"}}.
                        Logger.LogDebug(string.Format("Device Status: Download = {0}%", downloadManager.Percentage));
                        jsonString = "{\"deviceStatus\": ";
                        jsonString = jsonString + "{\"downloadPercent\": \"" + downloadManager.Percentage.ToString();
                        jsonString = jsonString + "\", \"upgradePercent\": \"0\"}}";
                    }
                    else if (dfuManager.Percentage != 0)
                    {
                        // Once DFU has a non-zero value, the download is taken as finished and
                        // reported as 100, whatever downloadManager holds.
                        Logger.LogDebug(string.Format("Device Status: Upgrade = {0}%", dfuManager.Percentage));

                        jsonString = "{\"deviceStatus\": ";
                        jsonString = jsonString + "{\"downloadPercent\": \"" + "100";
                        jsonString = jsonString + "\", \"upgradePercent\": \"" + dfuManager.Percentage.ToString() + "\"}}";
                    }
                    // When both values are 0, no branch ran and the No download in progress
                    // message stays.
                    Logger.LogChatty("DoTheResponseForGet: jsonString is " + jsonString);
                    Logger.LogChatty("DoTheResponseForGet: exiting /devices/status block");

                }
                 
                // Runs for every GET URI that reached this branch. Only /devices/{serial}/update
                // with a non-empty Origin does any work, compared against the lowercased serial.
                if (jsonPack != null && jsonPack.devices != null)
                {
                    foreach (PackDevice device in jsonPack.devices)
                    {
                        if (request.URI.ToLower() == "/devices/" + device.device.deviceSerial.ToLower() + "/update" && request.Origin.Length != 0)
                        {
                            Logger.LogChatty("DoTheResponseForGet: entering /devices/" + device.device.deviceSerial.ToLower() + "/update block");

                            // Both percentages are reset before the checks, so a refused request
                            // or an unchanged firmware leaves status polls in the no-download
                            // state.
                            downloadManager.Percentage = 0;
                            dfuManager.Percentage = 0;
                            // Battery must lie between the minimum and 100 inclusive, and a device
                            // with BCDObjectd set has minimum 0. Example: battery 15 is refused
                            // with minimum 20 and accepted with minimum 0, while 101 is refused
                            // either way.
                            int minBatteryLevel = 20;
                            if (device.device.BCDObjectd != null)
                            {
                                minBatteryLevel = 0;
                            }
                            // A batteryLevel that Convert.ToInt32 cannot convert throws here,
                            // which ends the request in HandleRequest's catch.
                            if (Convert.ToInt32(device.device.batteryLevel) >= minBatteryLevel && Convert.ToInt32(device.device.batteryLevel) <= 100)
                            {
                                jsonString = "{\"deviceStatus\": ";
                                // Subscribers are told before the download decision, so they also
                                // hear of requests that later fail or find the same firmware.
                                if (OnReceivedUpdateRequest != null)
                                    OnReceivedUpdateRequest(device.device.deviceSerial);

                                // A known firmware with a valid link is downloaded directly.
                                // Otherwise the server is asked again for the latest firmware.
                                if (device.device.LatestFirmware != null && device.device.LatestFirmware.LinkValid)
                                {
                                    if (!downloadManager.DownloadUpdate(device.device))
                                    {
                                        Logger.LogInfo("downloadManager.DownloadUpdate returned false");
                                        // -1 makes the next /devices/status poll take its failure
                                        // branch.
                                        downloadManager.Percentage = -1;
                                        UpdateFailure fail = new UpdateFailure(device.device, 0, UpdateFailure.FailureReason.FileDownloadFailed);
                                        fail.SendFailureCommand();
                                    }
                                }
                                else
                                {

                                    Logger.LogInfo("Downloading the firmware link Again");
                                    ZentatroHttpPostImpl httpPostServices = new ZentatroHttpPostImpl();
                                    ZentatroDeviceFirmwareCheck firmwareCheck = new ZentatroDeviceFirmwareCheck(httpPostServices, device.device);
                                    Firmware firmware = null;
                                    if (firmwareCheck.FirmwareAvailable())
                                    {
                                        Logger.LogInfo("Firmware available");
                                        // Versions are compared as text: major.minor.revision
                                        // joined with dots must equal the device's firmwareVersion
                                        // string exactly.
                                        if (firmwareCheck.GetFirmware().VersionMajor + "." + firmwareCheck.GetFirmware().VersionMinor + "." + firmwareCheck.GetFirmware().VersionRevision == device.device.firmwareVersion)
                                        {
                                            // No download is started, so both percentages stay 0
                                            // and the reply shows 0 and 0.
                                            Logger.LogInfo("Firmware available but it's the same on the device");
                                        }

                                        else
                                        {
                                            firmware = firmwareCheck.GetFirmware();
                                            // The device record is updated before downloading, so
                                            // a later request takes the direct path while the new
                                            // link stays valid.
                                            device.device.latestFirmwareId = firmware.ID;
                                            device.device.LatestFirmware = firmware;
                                            if (!downloadManager.DownloadUpdate(device.device))
                                            {
                                                Logger.LogError("downloadManager.DownloadUpdate returned false");
                                                downloadManager.Percentage = -1;
                                                UpdateFailure fail = new UpdateFailure(device.device, 0, UpdateFailure.FailureReason.FileDownloadFailed);
                                                fail.SendFailureCommand();
                                            }
                                        }
                                    }

                                    else
                                    {
                                        Logger.LogError("Firmware not available.  Either the link expired or the URL is invalid.");

                                        // latestFirmwareId is set back to currentFirmwareId and
                                        // the download marked failed with -1. This path sends no
                                        // failure command, unlike the two download failures above.
                                        device.device.latestFirmwareId = device.device.currentFirmwareId;
                                        downloadManager.Percentage = -1;
                                    }


                                }
                                // Reports the percentages as they stand when this request
                                // finishes. Later progress is read through /devices/status.
                                jsonString = jsonString + "{\"downloadPercent\": \"" + downloadManager.Percentage.ToString();
                                jsonString = jsonString + "\", \"upgradePercent\": \"" + dfuManager.Percentage.ToString() + "\"}}";


                            }
                            else
                            {
                                // The body is plain text rather than JSON, with status 404.
                                jsonString = "Battery less than 20%";
                                response.Status = HTTPServerResponse.HTTPStatus.NotFound;
                            }
                        }
                        // These two log lines run for every cached device, matched or not.
                        Logger.LogChatty("DoTheResponseForGet: jsonString is " + jsonString);
                        Logger.LogChatty("DoTheResponseForGet: exiting /devices/" + device.device.deviceSerial.ToLower() + "/update block");

                    }
                }
            }
            Logger.LogChatty("DoTheResponseForGet: writing jsonStr to text writer: " + jsonString);
            // WriteLine adds a line break after the body, even when the body is empty.
            tw.WriteLine(jsonString);
            Logger.LogChatty("Exiting DoTheResponseForGet");

        }

        /// <summary>
        /// 192 characters: the 12-character device_name= prefix plus 180 characters of the
        /// still-encoded name.
        /// </summary>
        private int MAX_NEWNAME_SYMBOLS = 180 + "device_name=".Length;

        /// <summary>
        /// Every reply is marked application/json here. The CORS headers let script from any origin
        /// call these routes with GET, POST or OPTIONS.
        /// </summary>
        private void SetHeaders(HTTPServerResponse response)
        {
            string name = "Content-Type";
            string value = "application/json";
            response.Add(name, value);

            name = "Access-Control-Allow-Origin";
            response.Add(name, "*");

            name = "Access-Control-Allow-Methods";
            value = "GET, POST, OPTIONS";
            response.Add(name, value);

            name = "Access-Control-Allow-Headers";
            value = "Origin, X-Requested-With, Content-Type, Accept";
            response.Add(name, value);
        }

    }
}

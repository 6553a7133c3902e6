/*
 * Asks the web service for a device's latest firmware and turns the JSON reply into a Firmware
 * object. DownloadTheFirmwareData builds the request body, posts it through the injected
 * ZentatroHttpPost with the device's HID product id, and hands the reply to GetResponse.
 * GetResponse returns null unless the reply's code is 200. Any exception on the way, including one
 * from a missing JSON key, is logged and yields null.
 */
using Newtonsoft.Json.Linq;
using System;

namespace TelriZo
{
    class GetLatestFirmwareData
     {
         private Device device;
         private ZentatroHttpPost zentatroHttpPost;
         /// <summary>
         /// Holds the result of the last call. A call that throws returns null and leaves this
         /// field as it was.
         /// </summary>
         private Firmware firmware;

         public GetLatestFirmwareData(ZentatroHttpPost httpPost, Device dev)
         {
             device = dev;
             zentatroHttpPost = httpPost;
         }
         public Firmware DownloadTheFirmwareData()
         {
             try
             {
                 // The body is joined as text: "{ ", then the system information members, then the
                 // app token and a closing brace.
                 string request = @"{ ";

                 request += new SystemInformationAnalys().SystemInfoJsonFormat();
                 request += ", \"token_app\": \"" + UniqueId.AppToken() +  "\" }";

                 /* Pass in the data you want to post to the webservice, as a string, using JSON serialization here.
                    * The constructor automatically handles reading in the config file.*/
               
                 firmware = GetResponse(zentatroHttpPost.GetResponseJSON(HttpRequestType.LatestFirmware, request, device.GetHIDProductId(), ZentatroContentType.JsonFormat));
             }
             catch (Exception ex)
             {
                 Logger.LogError(ex.Message);
                 return null;
             }
             return firmware;
         }

         /// <summary>
         /// Reads data.product_firmware only when the code is 200; a null reply or any other code
         /// gives null. Each key looked up must exist, or the indexer chain throws, and this method
         /// does not catch that.
         /// </summary>
         internal static Firmware GetResponse(JObject reponse)
         {
             Firmware fw = null;
             if (reponse != null)
             {
                 // The token's text is compared, so a numeric 200 and the string "200" both match.
                 if (reponse["code"].ToString() == "200")
                 {
                     string responseDeviceProductId = reponse["data"]["product_firmware"]["product_id"].ToString().Replace("\"", "");
                     string responsefirmwareId = reponse["data"]["product_firmware"]["firmware_id"].ToString().Replace("\"", "");
                     string responsefirmwareCreated = reponse["data"]["product_firmware"]["firmware_created"].ToString().Replace("\"", "");
                     string responsefirmwareReleaseDate = reponse["data"]["product_firmware"]["firmware_release_date"].ToString().Replace("\"", "");
                     string responsefirmwareDescription = reponse["data"]["product_firmware"]["firmware_description"].ToString().Replace("\"", "");
                     string responsefirmwareVersionMajor = reponse["data"]["product_firmware"]["firmware_version_major"].ToString().Replace("\"", "");
                     string responsefirmwareVersionMinor = reponse["data"]["product_firmware"]["firmware_version_minor"].ToString().Replace("\"", "");
                     string responsefirmwareVersionRevision = reponse["data"]["product_firmware"]["firmware_version_revision"].ToString().Replace("\"", "");
                     string responsefirmwareReleaseNotes = reponse["data"]["product_firmware"]["firmware_release_notes"].ToString().Replace("\"", "");
                     string responsefirmwareFileUrl = reponse["data"]["product_firmware"]["firmware_file_url"].ToString().Replace("\"", "");
                     string responseCodename = reponse["data"]["product_firmware"]["firmware_codename"].ToString().Replace("\"", "");
                     // Constructor slots that the reply does not fill are passed as null; the
                     // codename goes in the last slot.
                     fw = new Firmware(responsefirmwareId, null, responsefirmwareCreated,
                                       null, responsefirmwareDescription, responsefirmwareVersionMajor,
                                       responsefirmwareVersionMinor, responsefirmwareVersionRevision, null,
                                       responsefirmwareFileUrl, null, null, null, null, responseCodename);
                 }
             }
             return fw;
         }
    }
}

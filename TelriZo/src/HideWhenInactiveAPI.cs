using System;
using Newtonsoft.Json.Linq;

namespace TelriZo
{
    public class HideWhenInactiveAPI
    {
        private ZentatroHttpPost zentatroHttpPost;

        public HideWhenInactiveAPI(ZentatroHttpPost httpPost)
        {
            zentatroHttpPost = httpPost;
        }

        /// <summary>
        /// Reports the hide-when-inactive setting. The response is ignored and errors are only
        /// logged.
        /// </summary>
        public void SendDataToServer(int value)
        {
            Logger.LogInfo("HideWhenInactiveIcon clicked with value: " + value.ToString());
            string request = @"{ ";

            request += new SystemInformationAnalys().SystemInfoJsonFormat();
            request += ", \"hide\": \"" + value.ToString() + "\"}";

            try
            {
                Logger.LogInfo("Checking firmware with request: " + request);
                // note that all checks in Device should already have been done
                zentatroHttpPost.GetResponseJSON(
                    HttpRequestType.HideWhenInactive,
                    request,
                    "",         // This is a product level request, so we don't need to pass in the device serial
                    ZentatroContentType.JsonFormat
                    );
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.Message);
            }
        }
    }
}

using System;
using Newtonsoft.Json.Linq;

namespace TelriZo
{
    /// <summary>
    /// Asks the service for the product name of a product id.
    /// </summary>
    public class QueryDeviceName
    {
        private ZentatroHttpPost zentatroHttpPost;
        private string productId;

        public QueryDeviceName(ZentatroHttpPost httpPost, string pid)
        {
            zentatroHttpPost = httpPost;
            productId = pid;
        }

        /// <returns>the product name, "" when unknown</returns>
        public string GetDeviceName()
        {
            // This is the system-info members plus product_id, closed with " }".
            string request = "{ " + new SystemInformationAnalys().SystemInfoJsonFormat() + ", \"product_id\": \"" + productId + "\" }";
            try
            {
                JObject reply = zentatroHttpPost.GetResponseJSON(HttpRequestType.DeviceName, request, productId, ZentatroContentType.JsonFormat);
                // A missing "code" or "data" member gives null, and ToString on it throws, which
                // the catch below turns into "". Any code other than "200" also gives "".
                if (reply["code"].ToString() == "200")
                {
                    return reply["data"]["product_name"].ToString();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("GetDeviceName: " + ex.Message);
            }
            return "";
        }
    }
}

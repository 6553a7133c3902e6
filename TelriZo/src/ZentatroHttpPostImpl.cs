using System;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TelriZo
{
    /// <summary>
    /// Posts a request to the service base URL + the route of its type (+ "/" + id when given).
    /// Network errors throw.
    /// </summary>
    public class ZentatroHttpPostImpl : ZentatroHttpPost
    {
        public JObject GetResponseJSON(HttpRequestType type, string json, string id, ZentatroContentType contentType)
        {
            string url = ZentatroUpConfig.ZentatroUpEnv.ServiceURL.TrimEnd('/') + "/" + type;
            if (!String.IsNullOrEmpty(id))
            {
                url += "/" + Uri.EscapeDataString(id);
            }
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return JObject.Parse(client.UploadString(url, "POST", json));
            }
        }
    }
}

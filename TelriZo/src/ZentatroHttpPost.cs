using Newtonsoft.Json.Linq;

namespace TelriZo
{
    /// <summary>
    /// The request kinds of the vendor web service; each name is also the route it is posted to.
    /// </summary>
    public enum HttpRequestType
    {
        InstallsCreate,
        Log,
        UpdateStarted,
        UpdateComplete,
        UpdateFailure,
        GetCodeName,
        LatestFirmware,
        FirmwareCheck,
        HideWhenInactive,
        DeviceRegister,
        DeviceName,
        DeviceRename
    }

    public enum ZentatroContentType
    {
        JsonFormat
    }

    public interface ZentatroHttpPost
    {
        JObject GetResponseJSON(HttpRequestType type, string json, string id, ZentatroContentType contentType);
    }
}

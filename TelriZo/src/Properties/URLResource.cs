namespace TelriZo.Properties
{
    internal class URLResource
    {
        /// <summary>
        /// This address is fixed in code, not read from config like ZentatroUpEnv.
        /// </summary>
        internal static string UpdaterWebsiteProduction => "https://www.vendor.example/updater";
    }
}

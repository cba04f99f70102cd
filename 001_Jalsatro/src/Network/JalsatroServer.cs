using System.Configuration;

namespace Jalsatro.Network
{
    /// <summary>
    /// Addresses of the service, from the ApiRoot and BaseUrl app settings.
    /// </summary>
    public static class JalsatroServer
    {
        /// <summary>
        /// Root of the web API, e.g. "https://host/api".
        /// </summary>
        public static string ApiRoot => ConfigurationManager.AppSettings["ApiRoot"];

        /// <summary>
        /// Root of the web site, for links opened in the browser.
        /// </summary>
        public static string BaseUrl => ConfigurationManager.AppSettings["BaseUrl"];
    }
}

using System.Net;

namespace EPNetUtils.Helper
{
    public static class ProxyHelper
    {
        /// <summary>
        /// The proxy the system is set to use for web requests.
        /// </summary>
        public static IWebProxy GetDefaultUserProxy()
        {
            return WebRequest.DefaultWebProxy;
        }
    }
}

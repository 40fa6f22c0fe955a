using EPNetUtils.Helper.Log;
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace DataCollection.Helper
{
    public class NetworkHelper
    {
        private static Type _source = typeof(NetworkHelper);

        /// <summary>
        /// Connectivity is judged only by a DNS lookup of a public host name. Any exception, a
        /// timeout included, counts as no connection.
        /// </summary>
        public static bool HasConnection()
        {
            try
            {
                Dns.GetHostEntry("www.google.com");
                return true;
            }
            catch
            {
                CallbackLogManager.Instance.Error(_source, "No internt connection");
                return false;
            }
        }
    }
}

using System;
using System.Linq;
using System.Net;
using Microsoft.Win32;

namespace EPNetUtils.Helper
{
    public static class ProxyHelper
    {
        /// <summary>
        /// The proxy the system is set to use for web requests.
        /// </summary>
        /// <summary>
        /// This machine's addresses, which must never go through a proxy.
        /// </summary>
        public static readonly string[] LocalAddresses = { "localhost", "127.0.0.1" };

        /// <summary>
        /// Adds the addresses to the current user's proxy bypass list (Internet Settings,
        /// ProxyOverride), keeping the entries already there.
        /// </summary>
        public static void AddOverrideProxy(string[] addresses)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                var list = ((key.GetValue("ProxyOverride") as string) ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                list.AddRange(addresses.Where(a => !list.Contains(a, StringComparer.OrdinalIgnoreCase)));
                key.SetValue("ProxyOverride", string.Join(";", list));
            }
        }

        /// <summary>
        /// The proxy the system uses for the address; null when it goes direct.
        /// </summary>
        public static Uri GetProxyUri(Uri address)
        {
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            return proxy == null || proxy.IsBypassed(address) ? null : proxy.GetProxy(address);
        }

        public static IWebProxy GetDefaultUserProxy()
        {
            return WebRequest.DefaultWebProxy;
        }
    }
}

using System;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace EPNetUtils.Helper
{
    /// <summary>
    /// Raises the handler when the registry value that a WMI RegistryValueChangeEvent query names
    /// (Hive, KeyPath, ValueName) changes. Mono has no WMI event source, so the value is read
    /// every half second and compared with the last reading, like RegistryListMonitorHelper; the
    /// handler gets null event arguments.
    /// </summary>
    public class RegistryMonitorWMIHelper
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
        private RegistryKey _hive;
        private string _keyPath, _valueName, _last;
        private EventArrivedEventHandler _handler;
        private Timer _timer;

        public void Init(string wmiQuery, EventArrivedEventHandler handler)
        {
            string hive = Part(wmiQuery, "Hive");
            _hive = hive == "HKEY_CURRENT_USER" ? Registry.CurrentUser : hive == "HKEY_USERS" ? Registry.Users : Registry.LocalMachine;
            _keyPath = Part(wmiQuery, "KeyPath").Replace(@"\\", @"\");
            // WMI's registry events are those of the 32-bit registry view that the suite keeps its
            // keys in; Mono's registry has no views, so a 64-bit process reads that view's keys
            // under SOFTWARE\wow6432node, as the suite's own registry helpers do.
            if (Environment.Is64BitProcess && _keyPath.StartsWith(@"SOFTWARE\", StringComparison.OrdinalIgnoreCase))
                _keyPath = @"SOFTWARE\wow6432node" + _keyPath.Substring("SOFTWARE".Length);
            _valueName = Part(wmiQuery, "ValueName");
            _handler = handler;
        }

        private static string Part(string query, string name)
        {
            Match m = Regex.Match(query, name + @"\s*=\s*'([^']*)'", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ArgumentException("The query names no " + name + ": " + query);
            return m.Groups[1].Value;
        }

        private string Read()
        {
            return Convert.ToString(RegistryHelper.GetValueByPath(_hive, _keyPath, _valueName));
        }

        public void Start()
        {
            lock (this)
            {
                _last = Read();
                if (_timer == null)
                    _timer = new Timer(Poll, null, PollInterval, PollInterval);
            }
        }

        public void Stop()
        {
            lock (this)
            {
                if (_timer != null)
                    _timer.Dispose();
                _timer = null;
            }
        }

        private void Poll(object state)
        {
            lock (this)
            {
                string now = Read();
                if (_timer == null || now == _last)
                    return;
                _last = now;
            }
            _handler(this, null);
        }
    }
}

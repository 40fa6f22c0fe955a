using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace EPNetUtils.Helper
{
    /// <summary>
    /// Watches a list of registry keys and raises RegChanged when a value or subkey of one of them
    /// changes, or the key goes. Mono's registry gives no change notice, so each key is read again
    /// by its name every half second and compared with its last state (Mono's handles to a key
    /// stop working once any handle to it is closed); a key that cannot be read raises Error.
    /// </summary>
    public class RegistryListMonitorHelper
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
        private readonly Dictionary<string, string> _keys = new Dictionary<string, string>();
        private Timer _timer;

        public event EventHandler RegChanged;
        public event ErrorEventHandler Error;

        public void AddRegistry(RegistryKey key)
        {
            if (key == null)
                return;
            lock (_keys)
                _keys[key.Name] = State(key.Name);
        }

        public void ClearRegistries()
        {
            lock (_keys)
                _keys.Clear();
        }

        public void Start()
        {
            lock (_keys)
            {
                foreach (string key in _keys.Keys.ToList())
                    _keys[key] = State(key);
                if (_timer == null)
                    _timer = new Timer(Poll, null, PollInterval, PollInterval);
            }
        }

        public void Stop()
        {
            lock (_keys)
            {
                if (_timer != null)
                    _timer.Dispose();
                _timer = null;
            }
        }

        private void Poll(object state)
        {
            bool changed = false;
            lock (_keys)
            {
                if (_timer == null)
                    return;
                foreach (string key in _keys.Keys.ToList())
                {
                    try
                    {
                        string now = State(key);
                        changed |= now != _keys[key];
                        _keys[key] = now;
                    }
                    catch (Exception e)
                    {
                        Error?.Invoke(this, new ErrorEventArgs(e));
                    }
                }
            }
            if (changed)
                RegChanged?.Invoke(this, EventArgs.Empty);
        }

        private static string State(string keyName)
        {
            string[] path = keyName.Split(new[] { '\\' }, 2);
            RegistryKey root = new[] { Registry.ClassesRoot, Registry.CurrentUser, Registry.LocalMachine, Registry.Users, Registry.CurrentConfig, Registry.PerformanceData }.First(r => r.Name == path[0]);
            RegistryKey key = path.Length == 1 ? root : root.OpenSubKey(path[1]);
            if (key == null)
                return null;
            var state = new StringBuilder();
            foreach (string name in key.GetValueNames().OrderBy(n => n))
            {
                object value = key.GetValue(name);
                var items = value as System.Collections.IEnumerable;
                state.Append(name).Append('=').Append(value is string || items == null ? value : string.Join(",", items.Cast<object>())).Append('\n');
            }
            return state.Append(string.Join("\n", key.GetSubKeyNames().OrderBy(n => n))).ToString();
        }
    }
}

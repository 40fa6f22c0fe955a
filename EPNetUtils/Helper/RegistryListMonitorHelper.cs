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
    /// changes. Mono's registry gives no change notice, so each key is compared with its last
    /// state every half second; a key that can no longer be read raises Error.
    /// </summary>
    public class RegistryListMonitorHelper
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
        private readonly Dictionary<RegistryKey, string> _keys = new Dictionary<RegistryKey, string>();
        private Timer _timer;

        public event EventHandler RegChanged;
        public event ErrorEventHandler Error;

        public void AddRegistry(RegistryKey key)
        {
            if (key == null)
                return;
            lock (_keys)
                _keys[key] = State(key);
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
                foreach (RegistryKey key in _keys.Keys.ToList())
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
                foreach (RegistryKey key in _keys.Keys.ToList())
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

        private static string State(RegistryKey key)
        {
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

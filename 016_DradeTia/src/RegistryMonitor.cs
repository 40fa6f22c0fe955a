using System;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace DradeTia
{
    /// <summary>
    /// Raises RegChanged when the values or subkeys of a registry key change. The key is polled,
    /// which works on every system the registry classes run on.
    /// </summary>
    public class RegistryMonitor
    {
        public delegate void RegistryValueChangedEventHandler(object sender, EventArgs e);

        public event RegistryValueChangedEventHandler RegChanged;

        private readonly string _keyPath;
        private Timer _timer;
        private string _lastSnapshot;

        /// <summary>
        /// Poll period in milliseconds.
        /// </summary>
        public int PollInterval_ms { get; set; } = 1000;

        public RegistryMonitor(string fullKeyPath)
        {
            _keyPath = fullKeyPath;
        }

        public void Start()
        {
            lock (this)
            {
                if (_timer != null) return;
                _lastSnapshot = Snapshot();
                _timer = new Timer(Poll, null, PollInterval_ms, PollInterval_ms);
            }
        }

        public void Stop()
        {
            lock (this)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private void Poll(object state)
        {
            string snapshot = Snapshot();
            lock (this)
            {
                if (_timer == null || snapshot == _lastSnapshot) return;
                _lastSnapshot = snapshot;
            }
            RegChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The key's subkey names and values as one text; null while the key is missing.
        /// </summary>
        private string Snapshot()
        {
            try
            {
                int split = _keyPath.IndexOf('\\');
                RegistryKey root = RootKey(split < 0 ? _keyPath : _keyPath.Substring(0, split));
                using (var key = split < 0 ? root : root.OpenSubKey(_keyPath.Substring(split + 1)))
                {
                    if (key == null) return null;
                    var values = key.GetValueNames().OrderBy(n => n)
                        .Select(n => n + "=" + key.GetValueKind(n) + ":" + Convert.ToString(key.GetValue(n)));
                    return string.Join("\n", key.GetSubKeyNames().OrderBy(n => n).Concat(values));
                }
            }
            catch (Exception e)
            {
                Logger.Warning("RegistryMonitor cannot read {0}: {1}", _keyPath, e.Message);
                return null;
            }
        }

        private static RegistryKey RootKey(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE": case "HKLM": return Registry.LocalMachine;
                case "HKEY_CURRENT_USER": case "HKCU": return Registry.CurrentUser;
                case "HKEY_USERS": return Registry.Users;
                case "HKEY_CLASSES_ROOT": return Registry.ClassesRoot;
                default: throw new ArgumentException("Unknown registry root: " + name);
            }
        }
    }
}

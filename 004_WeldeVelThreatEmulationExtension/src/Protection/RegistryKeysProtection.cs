using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WeldeVel.ThreatEmulation.ExtensionsConnector.Entities;
using WeldeVel.ThreatEmulation.Infrastructure.DataAggregation;
using static WeldeVel.ThreatEmulation.Infrastructure.Globals.Enumerations;
using EPNetUtils.Core;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using Microsoft.Win32;

namespace WeldeVel.ThreatEmulation.ExtensionsConnector.Protection
{
    public class RegistryKeyDetails
    {
        public string path;
        public string name;
        public string value;
        public RegistryBaseKey baseKey;
        public RegistryValueKind kind;

        /// <summary>
        /// Full path to parent of this key
        /// </summary>
        public virtual string Path
        {
            get
            {
                // baseKey is an enum, so it formats by its name, for example
                // "LocalMachine\Software\X".
                return String.Format("{0}\\{1}", baseKey, path);
            }
        }

        /// <summary>
        /// Full path to this key
        /// </summary>
        public virtual string FullPath
        {
            get
            {
                // Keys registered without a name still get a trailing separator, so each distinct
                // name under one path gets its own dictionary entry.
                return String.Format("{0}\\{1}\\{2}", baseKey, path, name);
            }
        }
    }

    /// <summary>
    /// Keeps registered keys and values in place: any change to them reported by the monitor wakes
    /// the restore thread, which writes everything back.
    /// </summary>
    public class RegistryKeysProtection
    {
        private Thread _threadRestore;
        private readonly System.Type _source = typeof(RegistryKeysProtection);

        private readonly RegistryListMonitorHelper monitorHelper = new RegistryListMonitorHelper();
        private readonly Dictionary<string, RegistryKeyDetails> keys = new Dictionary<string, RegistryKeyDetails>();
        private readonly System.Threading.EventWaitHandle signalRestore = new ManualResetEvent(false);
        

        public event EventHandler RegisterChanged;
        public event ErrorEventHandler RegisterError;

        public RegistryKeysProtection()
        {
            monitorHelper.RegChanged += watcher_RegChanged;
            monitorHelper.Error += regMonitor_Error;

            // The restore thread loops for the life of the process; as a background thread it
            // lets the process end.
            _threadRestore = new Thread(new ThreadStart(Restore)) { IsBackground = true };
            _threadRestore.Start();
        }

        public void Add(RegistryBaseKey baseKey, String path)
        {
            // A null name and value only creates the key; no value is written.
            Add(baseKey, path, null, RegistryValueKind.String, null);
        }

        public void Add(RegistryBaseKey baseKey, String path, String name, RegistryValueKind kind, string value)
        {
            RegistryKeyDetails details = new RegistryKeyDetails()
            {
                baseKey = baseKey,
                path = path,
                name = name,
                value = value,
                kind = kind
            };

            Add(details);
        }

        public void Add(RegistryKeyDetails details)
        {
            // A duplicate full path keeps the first details, but the registry is still written
            // again using the new details.
            if (!keys.ContainsKey(details.FullPath)) keys.Add(details.FullPath, details);

            // Both the 64-bit and 32-bit views are written and watched, so redirected WOW64
            // locations are covered as well.
            monitorHelper.AddRegistry(InsureRegistryKey(details, RegistryView.Registry64));
            monitorHelper.AddRegistry(InsureRegistryKey(details, RegistryView.Registry32));
        }

        public void Stop()
        {
            monitorHelper.Stop();
        }

        public void Start()
        {
            monitorHelper.Start();
        }

        private void SetBaseRegistryKey(out RegistryKey key, RegistryBaseKey baseKey, RegistryView view)
        {
            switch (baseKey)
            {
                case RegistryBaseKey.ClassesRoot:
                    key = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view);
                    break;

                case RegistryBaseKey.CurrentConfig:
                    key = RegistryKey.OpenBaseKey(RegistryHive.CurrentConfig, view);
                    break;

                case RegistryBaseKey.CurrentUser:
                    key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
                    break;

                case RegistryBaseKey.LocalMachine:
                    key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    break;

                case RegistryBaseKey.PerformanceData:
                    key = RegistryKey.OpenBaseKey(RegistryHive.PerformanceData, view);
                    break;

                case RegistryBaseKey.Users:
                    key = RegistryKey.OpenBaseKey(RegistryHive.Users, view);
                    break;
                // Unknown base keys fall back to LocalMachine.
                default:
                    // Default to Local Machine
                    key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    break;
            }
        }

        private RegistryKey InsureRegistryKey(RegistryKeyDetails details, RegistryView view)
        {
            RegistryKey key;

            SetBaseRegistryKey(out key, details.baseKey, view);

            try
            {
                // CreateSubKey opens the key if it already exists, so calling this repeatedly only
                // rewrites the value.
                key = key.CreateSubKey(details.path);

                if (!String.IsNullOrEmpty(details.name) && details.value != null)
                {
                    key.SetValue(details.name, details.value, details.kind);
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug, "Set value {0} : {1} = {2}", StringHelper.ToSafeString(key), details.name, details.value);
                }
                else
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug, "Create sub key {0}", StringHelper.ToSafeString(key));
                }
            }
            catch(Exception e)
            {
                string warnMsg = string.Format("Failed to set value {0} : {1} = {2}", StringHelper.ToSafeString(key), details.name, details.value);
                CallbackLogManager.Instance.WriteLog(_source,LogLevel.Warning, "{0}{2}{1}", warnMsg, e, Environment.NewLine );

                DataAggregator.Instance.ReportException(e,Infrastructure.TelemetryTypes.TelemetryStability.FailedToSetRegistry,warnMsg);
            }

            // On failure this may return the base hive key or null, and that is what gets watched.
            return key;
        }

        void watcher_RegChanged(object sender, EventArgs e)
        {
            signalRestore.Set();
        }

        void regMonitor_Error(object sender, ErrorEventArgs e)
        {
            if (RegisterError != null)  RegisterError(sender, e);
        }



        /// <summary>
        /// Order matters: monitoring stops before the rewrite so the restore's own writes do not
        /// signal another change, then it restarts.
        /// </summary>
        private void Restore()
        {
            while (true)
            {
                // re-Set event to wait until one of the register changed
                while (signalRestore.WaitOne())
                {
                    Stop();

                    monitorHelper.ClearRegistries();

                    if (RegisterChanged != null) RegisterChanged(this, null);

                    // keys is read here without a lock while Add may change it on another thread.
                    foreach (RegistryKeyDetails key in keys.Values) Add(key);

                    // reset flag to wait until next set
                    signalRestore.Reset();

                    Start();
                }
            }
        }

    }
}

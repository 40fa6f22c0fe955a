using System;
using System.Reflection;
using EPNetUtils.Core;
using EPNetUtils.Helper.Log;
using Microsoft.Win32;
using WeldeVel.ThreatEmulation.ExtensionsConnector.Entities;
using WeldeVel.ThreatEmulation.ExtensionsConnector.Protection;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using static WeldeVel.ThreatEmulation.Infrastructure.Globals.Enumerations;

namespace WeldeVel.ThreatEmulation.ExtensionsConnector
{
    /// <summary>
    /// Deploys the browser extension through the browser's machine policy: the extension is
    /// installed by force (ExtensionInstallForcelist) and its managed policy
    /// (3rdparty\extensions\&lt;id&gt;\policy) gives it this connector's port and token, the TE
    /// policy's browser-extension settings and the cloud licence. RegistryKeysProtection writes
    /// these values and puts them back when they are changed.
    /// </summary>
    internal class ChromeExtensionManager
    {
        private static readonly System.Type _source = typeof(ChromeExtensionManager);
        private static readonly string ForceListKey = Utilities.ChromePolicyToWatch + @"\ExtensionInstallForcelist";
        private static readonly string ExtensionsKey = Utilities.ChromePolicyToWatch + @"\3rdparty\extensions\";
        private const string AuthorizationValueName = "authorization";
        private readonly string _authorizationValue;
        private RegistryKeysProtection _protection;
        private string _policyKey;

        /// <summary>
        /// The licence as the management server sent it (encrypted); the extension and the logs
        /// carry it as the cloud key.
        /// </summary>
        public static string EncryptedCloudLicense { get; private set; }

        public ChromeExtensionManager(string authorizationValue)
        {
            _authorizationValue = authorizationValue;
        }

        public bool Configure(int port, bool debug)
        {
            BrowserExtension policy = SettingsProvider.Instance.TePolicy.BrowserExtension;
            if (!policy.BrowserExtensionsEnabled.GetValueOrDefault())
            {
                StopDeployemntMonitor();
                return DeleteExtensionDeploymentKeys();
            }

            string id = policy.ChromeExtensionId;
            _policyKey = ExtensionsKey + id + @"\policy";
            if (_protection == null)
                _protection = new RegistryKeysProtection();
            _protection.Stop();
            _protection.Add(RegistryBaseKey.LocalMachine, ForceListKey, id, RegistryValueKind.String, id);
            AddPolicyValue("port", port);
            AddPolicyValue(AuthorizationValueName, _authorizationValue);
            AddPolicyValue("debug", debug);
            foreach (object settings in new object[] { policy, policy.TheftPrevention, SettingsProvider.Instance.TePolicy.EmulationEnvironment })
                foreach (PropertyInfo property in settings == null ? new PropertyInfo[0] : settings.GetType().GetProperties())
                {
                    var key = property.GetCustomAttribute<BrowserExtensionPolicyAttribute>();
                    if (key != null)
                        AddPolicyValue(key.Key, property.GetValue(settings));
                }
            foreach (var item in SettingsProvider.Instance.BrowserExtensionsAdditionalDataMap)
                AddPolicyValue(item.Key, item.Value);
            if (EncryptedCloudLicense != null)
                AddPolicyValue("cloud_license", EncryptedCloudLicense);
            _protection.Start();

            ExtensionDeploymentMonitoring.Extension_ID = id;
            ExtensionDeploymentMonitoring.Machine_name = Environment.MachineName;
            foreach (var monitor in new[] { ExtensionsConnector.Instance.isChromeAlive, ExtensionsConnector.Instance.isIEAlive, ExtensionsConnector.Instance.isFFAlive })
                monitor.checkIfExtensionIsAlive();
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug, "Extension {0} deployed, connector port {1}", id, port);
            return true;
        }

        /// <summary>
        /// Hands the licence to the extension; without one nothing is pushed.
        /// </summary>
        public bool ConfigureCloudLicense(string cloudLicense)
        {
            if (string.IsNullOrEmpty(cloudLicense))
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warning, "No cloud licence to push to the extension");
                return false;
            }
            EncryptedCloudLicense = cloudLicense;
            if (_policyKey != null)
            {
                _protection.Stop();
                AddPolicyValue("cloud_license", cloudLicense);
                _protection.Start();
            }
            return true;
        }

        public void StopDeployemntMonitor()
        {
            if (_protection != null)
                _protection.Stop();
            foreach (var monitor in new[] { ExtensionsConnector.Instance.isChromeAlive, ExtensionsConnector.Instance.isIEAlive, ExtensionsConnector.Instance.isFFAlive })
                if (monitor != null && ExtensionDeploymentMonitoring.Extension_ID != null)
                    monitor.removeExtensionAliveCheck();
        }

        /// <summary>
        /// Removes every extension that this connector deployed: those whose managed policy holds
        /// its token.
        /// </summary>
        public static bool DeleteExtensionDeploymentKeys()
        {
            try
            {
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                    using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey forceList = machine.OpenSubKey(ForceListKey, true))
                    {
                        if (forceList == null)
                            continue;
                        foreach (string name in forceList.GetValueNames())
                        {
                            string id = forceList.GetValue(name) as string;
                            using (RegistryKey policy = machine.OpenSubKey(ExtensionsKey + id + @"\policy"))
                                if (policy == null || policy.GetValue(AuthorizationValueName) == null)
                                    continue;
                            forceList.DeleteValue(name);
                            machine.DeleteSubKeyTree(ExtensionsKey + id);
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Debug, "Extension {0} deployment removed", id);
                        }
                    }
                return true;
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, e);
                return false;
            }
        }

        private void AddPolicyValue(string name, object value)
        {
            if (value == null)
                return;
            bool isNumber = value is bool || value is int;
            _protection.Add(RegistryBaseKey.LocalMachine, _policyKey, name, isNumber ? RegistryValueKind.DWord : RegistryValueKind.String,
                value is bool ? ((bool)value ? "1" : "0") : value.ToString());
        }
    }
}

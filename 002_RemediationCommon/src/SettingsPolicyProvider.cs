/*
 * Keeps one shared settings-and-policy object for the remediation component and tells subscribers
 * when a new server policy arrives. The static constructor builds the single Instance. That
 * constructor sets up the DAF bridge, loads a default policy from an embedded resource and starts
 * a background thread that keeps fetching the server policy. Policies that are pulled by that
 * thread or pushed by the bridge both go through UpdatePolicy. UpdatePolicy stores the parsed
 * policy and raises PolicyReceived only when the policy's version or name differs from the one
 * last recorded.
 */
using System;
using System.Diagnostics.Contracts;
using System.IO;
using System.Threading;
using System.Xml;
using EPNetDAF;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using RemediationCommon.Helper;

namespace RemediationCommon
{
    public sealed class SettingsPolicyProvider
    {
        #region Members

        //Fields
        private static readonly Type _source = typeof(SettingsPolicyProvider);
        /// <summary>
        /// Serializes the version and name comparison and update in UpdatePolicy.
        /// </summary>
        private static object _lock = new object();

        public event EventHandler PolicyReceived;
        public static SettingsPolicyProvider Instance;

        //Properties
        public SettingsPolicies SettingsPolicies { get; set; }

        /// <summary>
        /// -1 stands for no server policy recorded yet; UpdatePolicy compares it and the name with
        /// each incoming policy.
        /// </summary>
        private int _currentEFRPolicyVersion = -1;
        private static string _currentEFRPolicyName = "";
        #endregion Members

        #region Constructor

        /// <summary>
        /// The registry directory is registered before Instance is built, because the instance
        /// constructor at once uses DAF types.
        /// </summary>
        static SettingsPolicyProvider()
        {
            AssemblyResolverHelper.AddDirectoryFromSoftwareRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\WeldeVel\Endpoint Security\TPCommon", "InstallDir");
            Instance = new SettingsPolicyProvider();
        }

        private SettingsPolicyProvider()
        {
            // Configure DAF
            DAFWrapper.Instance.Configure(DAFWrapper.IsSBAStandalone() ? DAFType.SBADAF : DAFType.CPDAF);
            DAFWrapper.Instance.DAFBridge.InitializeDAF(eBladeType.REMEDIATION_BLADE, new System.Collections.Generic.HashSet<ePAC>() { ePAC.ePAC_SERVER });
            // Subscribing here routes pushed policies to UpdatePolicy, so SettingsPolicies must be
            // set by the next call before such a push can use it.
            DAFWrapper.Instance.DAFBridge.PolicyReceived += DAFBridge_PolicyReceived;
            // If this throws, the exception escapes the static constructor, and the type fails to
            // initialize with a TypeInitializationException.
            InitializeDefaultSettingsPolicies();

            CallbackLogManager.Instance.InfoFormat(_source, "Try fetching policies");
            new Thread(() =>
            {
                // No fetch happens until someone subscribes to PolicyReceived. Otherwise the
                // policy could be recorded with no listener, and a later fetch of the same version
                // would be skipped, so subscribers would miss it.
                while (PolicyReceived == null || !this.FetchPolicies())
                {
                    CallbackLogManager.Instance.InfoFormat(_source, "Failed to get policies. Try again in 5 seconds");
                    Thread.Sleep(5000);
                }
            }) { IsBackground = true }.Start();
        }

        #endregion Constructor

        #region Private Methods

        /// <summary>
        /// Returns false for a blank policy or a failed update, which makes the thread retry. It
        /// returns true even when the fetched policy is already loaded.
        /// </summary>
        private bool FetchPolicies()
        {
            var policy = DAFWrapper.Instance.DAFBridge.GetPolicy(ePolicyType.eEFRServerPolicy, ePAC.ePAC_SERVER);

            if (StringHelper.IsNullOrWhiteSpace(policy))
            {
                return false;
            }

            try
            {
                return UpdatePolicy(policy);
            }
            catch (Exception)
            {
                // UpdatePolicy has already logged the error; returning false makes the fetch
                // thread retry.
                return false;
            }
        }


        /// <summary>
        /// Unlike FetchPolicies, this does not catch exceptions from UpdatePolicy, so they reach
        /// the bridge that raised the event.
        /// </summary>
        private void DAFBridge_PolicyReceived(object sender, PolicyReceivedEventArgs e)
        {
            if (e.PolicyType == ePolicyType.eEFRServerPolicy)
            {
                UpdatePolicy(e.PolicyXml);
            }
        }

        #region Event Related
        private void OnPolicyReceived(EventArgs e)
        {
            // Copying to a local keeps the null check and the call on the same delegate, even if a
            // handler is removed in between.
            EventHandler policyReceived = PolicyReceived;
            if (policyReceived != null)
            {
                policyReceived(this, e);
            }
        }
        #endregion Event Related

        #endregion Private Methods

        #region Internal Methods

        /// <summary>
        /// Replaces SettingsPolicies with the defaults, sends their RemediationPolicy section to
        /// the exclusion list helper and then configures telemetry. Any failure is logged and
        /// rethrown.
        /// </summary>
        internal void InitializeDefaultSettingsPolicies()
        {
            string granularPolicy = null;
            try
            {
                // default remediation policy xml retrieved from embedded resource
                granularPolicy = EmbeddedResourceHelper.GetResourceString(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemediationCommon.dll"), "DefaultSettingsPolicy.xml");
                CallbackLogManager.Instance.InfoFormat(_source, "Default Remediation policy received={0}", granularPolicy);

                SettingsPolicies = XMLHelper.XMLDeserializeObject<SettingsPolicies>(granularPolicy);

                ExclusionListHelper.Instance.UpdateExclusionList(XMLHelper.XMLSerialize(SettingsPolicies.EFRPolicy.RemediationPolicy, false, false), true);

                TelemetryHelper.Instance.Configure();
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "An exception occurred when initializing the settings and policy - exception={0}", ex.ToString());
                throw;
            }
        }

        internal void UpdateSettings(Settings settings)
        {
            if (settings == null)
            {
                // A null argument leaves the current Settings unchanged.
                CallbackLogManager.Instance.Debug(_source, "Got empty settings");
                return;
            }

            SettingsPolicies.Settings = settings;
        }
        internal bool UpdatePolicy(string xml)
        {

            if (StringHelper.IsNullOrWhiteSpace(xml))
            {
                CallbackLogManager.Instance.Debug(_source, "Got empty policy");
                return false;
            }

            try
            {
                XmlDocument policyXmlDocument = new XmlDocument();
                // A null resolver stops LoadXml from fetching external DTDs or entities.
                policyXmlDocument.XmlResolver = null;
                policyXmlDocument.LoadXml(xml);
                SettingsPolicies.EFRPolicy = XMLHelper.XMLDeserializeObject<EFRPolicy>(policyXmlDocument.OuterXml);

                // lock to serialize calls
                lock (_lock)
                {
                    // Both must match to skip. If version 3 named A is loaded, a second 3/A is
                    // only logged, while 4/A or 3/B is recorded and raises the event.
                    if (SettingsPolicies.EFRPolicy.UepmPolicyInfo.policyVersion == _currentEFRPolicyVersion && SettingsPolicies.EFRPolicy.UepmPolicyInfo.policyName == _currentEFRPolicyName)
                    {
                        CallbackLogManager.Instance.InfoFormat(_source, "The policy version '{0}', with policy name {1} is already loaded", _currentEFRPolicyVersion, _currentEFRPolicyName);
                    }
                    else
                    {
                        _currentEFRPolicyVersion = SettingsPolicies.EFRPolicy.UepmPolicyInfo.policyVersion;
                        _currentEFRPolicyName = SettingsPolicies.EFRPolicy.UepmPolicyInfo.policyName;
                        CallbackLogManager.Instance.DebugFormat(_source, "Update policy to version '{0}'", _currentEFRPolicyVersion);

                        CallbackLogManager.Instance.InfoFormat(_source, "New Server Remediation policy received '{0}'", SettingsPolicies.EFRPolicy.RemediationPolicy.ToString());

                        // Handlers run while _lock is held, so a concurrent UpdatePolicy waits
                        // until they return.
                        OnPolicyReceived(EventArgs.Empty);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "An exception occurred when serializing the policy - exception={0}", ex.ToString());
                throw;
            }
        }

        #endregion Internal Methods
    }
}

/*
 * Turns a days-remaining number, which another process writes to the registry, into a license
 * state. The constructor seeds the feature list. Initialize reads the number once and then
 * subscribes to a RegistryMonitor on the same key. Each change notification re-reads the number
 * through RefreshDaysRemaining and stores it in m_LM_DaysRemaining. LicenseState is computed from
 * that stored number on every read. A license-changed event is raised only when a refresh moves
 * the state between Subscription and SubscriptionCanceled.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using DradeTia;

namespace License
{
    /// <summary>
    /// m_LM_DaysRemaining is the one piece of state that LicenseState, RefreshDaysRemaining and
    /// OnRegChanged share; the registry DWORD is its only input.
    /// </summary>
    public class BundleLicenseManager : LicenseManager
    {
        private static readonly string REG_PATH_ELTETEC_EVNONIA = @"HKEY_LOCAL_MACHINE\SOFTWARE\ElteTec\EvnoNia";
        private static readonly string REG_ENTRY_LM_DAY_REMAINING = "LM_DaysRemaining";
        /// <summary>
        /// Serves both as the starting value and as the fallback when the value is missing or is
        /// not a DWORD; since LicenseState treats anything at or below zero as canceled, this
        /// default reads as SubscriptionCanceled.
        /// </summary>
        private static readonly int DEFAULT_DAYS_REMAINING = -1;  // -1 disabled registry monitoring in EvnoNia.

        private string _key = String.Empty;
        /// <summary>
        /// Created lazily by RegMon on first use, pointing at the same key that
        /// RefreshDaysRemaining reads.
        /// </summary>
        private RegistryMonitor m_RegMon = null;
        /// <summary>
        /// Starts equal to the default, so when the registry also has no usable value the first
        /// refresh sees no change and raises no event.
        /// </summary>
        private int m_LM_DaysRemaining = DEFAULT_DAYS_REMAINING;

        /// <summary>
        /// Constructor.
        /// </summary>
        public BundleLicenseManager()
        {
            #region Features

            // NOTE: Initial values should be defaults based on Standard product.
            Features = new FeatureList();

            // Standard
            Features.Add(new Feature(FeatureIdentifiers.VisibleUI, Visibility.Collapsed,                              true));
            Features.Add(new Feature(FeatureIdentifiers.AllowGracePeriod, Visibility.Collapsed,                       true));
            Features.Add(new Feature(FeatureIdentifiers.MonitorMode, Visibility.Collapsed,                            false));
            Features.Add(new Feature(FeatureIdentifiers.SBA_PushPolicy, Visibility.Visible,                            true));
            Features.Add(new Feature(FeatureIdentifiers.ICM, Visibility.Visible,                                      true));
            Features.Add(new Feature(FeatureIdentifiers.PromptForManualUpdate, Visibility.Collapsed,                  false));
            Features.Add(new Feature(FeatureIdentifiers.StagingClient, Visibility.Collapsed,                          false));
            Features.Add(new Feature(FeatureIdentifiers.BetaClient, Visibility.Collapsed,                             false));
            Features.Add(new Feature(FeatureIdentifiers.AR_Protection, Visibility.Visible,                            true));
            Features.Add(new Feature(FeatureIdentifiers.TELEM_Datalake, Visibility.Visible,                           true));
            Features.Add(new Feature(FeatureIdentifiers.TELEM_ET1, Visibility.Collapsed,                              true));
            Features.Add(new Feature(FeatureIdentifiers.TELEM_GoogleAnalytics, Visibility.Visible,                    true));
            Features.Add(new Feature(FeatureIdentifiers.ForceHebrew, Visibility.Collapsed,                            false));
            Features.Add(new Feature(FeatureIdentifiers.UX_About, Visibility.Collapsed,                               false));
            Features.Add(new Feature(FeatureIdentifiers.UX_EnterActivationKeyOnStart, Visibility.Collapsed,           false));
            Features.Add(new Feature(FeatureIdentifiers.UX_MainWindow, Visibility.Collapsed,                          false));
            Features.Add(new Feature(FeatureIdentifiers.UX_ManualUpdate, Visibility.Collapsed,                        false));
            Features.Add(new Feature(FeatureIdentifiers.UX_NagMessages, Visibility.Collapsed,                         false));
            Features.Add(new Feature(FeatureIdentifiers.UX_SystemTray, Visibility.Collapsed,                           false));
            Features.Add(new Feature(FeatureIdentifiers.UX_SystemToast, Visibility.Collapsed,                          false));
            Features.Add(new Feature(FeatureIdentifiers.UX_SupportLink, Visibility.Collapsed,                          false));
            Features.Add(new Feature(FeatureIdentifiers.UX_BuyNow, Visibility.Collapsed,                               false));
            Features.Add(new Feature(FeatureIdentifiers.UX_ActivateNow, Visibility.Collapsed,                         false));
            Features.Add(new Feature(FeatureIdentifiers.UX_ActivateOTP, Visibility.Collapsed,                         false));
            Features.Add(new Feature(FeatureIdentifiers.UX_ActivateNameAndOTP, Visibility.Collapsed,                  false));
            Features.Add(new Feature(FeatureIdentifiers.ActivateAsTelco, Visibility.Collapsed, false));  // IPC4739

            #endregion Features
        }

        /// <summary>
        /// LicenseManager Initialize.
        /// </summary>
        protected override void Initialize()
        {
            // NOTE: Initialization occurs during static construction in LicenseManager so don't reference singleton from any methods in here!

            #region Monitor Registry

            RefreshDaysRemaining();

            // Registry Monitor
            RegMon.RegChanged += new RegistryMonitor.RegistryValueChangedEventHandler(OnRegChanged);
            // Start comes after the initial read above and after the handler is attached, so later
            // changes arrive through OnRegChanged. If a usable value such as 30 was already
            // present, the read has by then moved the state from SubscriptionCanceled to
            // Subscription and raised the change event during initialization.
            RegMon.Start();

            #endregion Monitor Registry
        }


        /// <summary>
        /// LicenseManager Terminate.
        /// </summary>
        protected override void Terminate()
        { 
        }

        /// <summary>
        /// Fixed to false: this manager neither activates nor refreshes on request, and its state
        /// follows only the registry value.
        /// </summary>
        public override bool CanActivate
        {
            get { return false; }
        }

        public override bool CanUserCallRefresh
        {
            get { return false; }
        }


        /// <summary>
        /// License key.
        /// </summary>
        public override string Key
        {
            get { return _key; }
        }

        /// <summary>
        /// State of the License.
        /// </summary>
        public override LicenseStates LicenseState
        {
            get
            {
                // Zero and negative values, including the -1 default, count as canceled; for
                // example 1 gives Subscription and 0 gives SubscriptionCanceled.
                if (LM_DaysRemaining <= 0)
                    return LicenseStates.SubscriptionCanceled;

                return LicenseStates.Subscription;
            }
        }

        #region Registry

        private RegistryMonitor RegMon
        {
            get
            {
                if (m_RegMon == null)
                    m_RegMon = new RegistryMonitor(REG_PATH_ELTETEC_EVNONIA);

                return m_RegMon;
            }
        }

        private int LM_DaysRemaining
        {
            get { return m_LM_DaysRemaining; }
            set { m_LM_DaysRemaining = value; }
        }

        private void OnRegChanged(object sender, EventArgs e)
        {
            // NOTE:  Always refresh in case we missed (or there is a mismatch) of someone else changing the registry behind our back, hopefully
            // our assumption is correct that there is only ONE writer of this setting.
            RefreshDaysRemaining();     // Force an update or we may skip an update if we missed a change event.

            // Logged after the refresh, so it shows the value now in effect whether or not it
            // changed.
            Logger.Debug("OnRegChanged:  LM_DaysRemaining={0}", LM_DaysRemaining);
        }

        private void RefreshDaysRemaining()
        {
            // Registry.GetValue returns the supplied default when the value name is missing under
            // an existing key, and null when the key itself is absent. The type test below folds
            // the null case, and any non-DWORD value such as a string, into the default.
            object regValue = Registry.GetValue(REG_PATH_ELTETEC_EVNONIA, REG_ENTRY_LM_DAY_REMAINING, DEFAULT_DAYS_REMAINING);
            int newLM_DaysRemaining = (regValue is int) ? (int)regValue : DEFAULT_DAYS_REMAINING;  // -1 disabled registry monitoring in EvnoNia.

            // An unchanged value returns without logging or raising events, so repeated
            // notifications cost only the registry read.
            if (LM_DaysRemaining != newLM_DaysRemaining)
            {
                Logger.Debug("LM_DaysRemaining={0}, NewLM_DaysRemaining={1}", LM_DaysRemaining, newLM_DaysRemaining);

                LicenseChangedEventArgs args = new LicenseChangedEventArgs();

                // The previous state must be read before the assignment and the current one after
                // it, because LicenseState is derived from LM_DaysRemaining on each access;
                // reversing the order would make both equal and suppress the event.
                args.PreviousEventState = LicenseState;
                LM_DaysRemaining = newLM_DaysRemaining;
                args.CurrentEventState = LicenseState;
                args.CheckSuccess = true;

                // A change within one state, such as 30 to 29, is stored silently; only a crossing
                // such as 1 to 0 or -1 to 5 notifies listeners.
                if (args.PreviousEventState != args.CurrentEventState)
                {
                    Logger.Debug("EventArgs.PreviousEventState={0}, EventArgs.CurrentEventState={1}", args.PreviousEventState, args.CurrentEventState);

                    TriggerLicenseChangedEvent(args);
                }
            }
        }
        #endregion Registry
    }
}

using System;
using System.Configuration;
using System.Threading;
using DradeTia;
using License;

namespace ZAAR.Utils
{
    /// <summary>
    /// Config section (ZAARConfig) whose EnvironmentSettings element binds to the application's
    /// settings class.
    /// </summary>
    public class EnvironmentSection : ConfigurationSection
    {
        [ConfigurationProperty("EnvironmentSettings")]
        public EnvironmentSettings ZAARSettings
        {
            get { return ((EnvironmentSettings)base["EnvironmentSettings"]); }
        }
    }

    /// <summary>
    /// The anti-ransomware application's settings: the settings database and the licence.
    /// </summary>
    public class EnvironmentSettings : DradeTia.EnvironmentSettings
    {
        private const string DBName = "zaar.db";
        private const string SectionName = "ZAARConfig";
        private static EnvironmentSettings _zaar;

        /// <summary>
        /// The settings of the ZAARConfig section (the defaults when there is none), made the
        /// shared instance on first use. Mono builds a default copy of the element after the read
        /// one, so the last one built is not taken.
        /// </summary>
        public static EnvironmentSettings ZAAR
        {
            get
            {
                if (_zaar == null)
                {
                    _zaar = (ConfigurationManager.GetSection(SectionName) as EnvironmentSection)?.ZAARSettings ?? new EnvironmentSettings();
                    Singleton = _zaar;
                }

                return _zaar;
            }
        }

        [ConfigurationProperty("EncryptDB", DefaultValue = true, IsRequired = false)]
        public bool EncryptDB
        {
            get { return (bool)base["EncryptDB"]; }
        }

        /// <summary>
        /// The licence server: scheme and host (with port) of production and staging.
        /// </summary>
        [ConfigurationProperty("Cumulus_Scheme", DefaultValue = "https", IsRequired = false)]
        public string Cumulus_Scheme
        {
            get { return (string)base["Cumulus_Scheme"]; }
        }

        [ConfigurationProperty("Cumulus_Host", DefaultValue = "cumulus.example", IsRequired = false)]
        public string Cumulus_Host
        {
            get { return (string)base["Cumulus_Host"]; }
        }

        [ConfigurationProperty("Cumulus_StagingHost", DefaultValue = "cumulus-stg.example", IsRequired = false)]
        public string Cumulus_StagingHost
        {
            get { return (string)base["Cumulus_StagingHost"]; }
        }

        /// <summary>
        /// Opens the settings database in DataDirectory, encrypted with a key made from the device
        /// and brand when EncryptDB is set, and brings its tables up to date. Only the first call
        /// of a process sets the place and the key.
        /// </summary>
        public static bool EnsureDBSetup(string deviceGuid, string brandId)
        {
            DatastoreManager.Instance.Setup(ZAAR.DataDirectory, DBName, ZAAR.EncryptDB ? new KeyManager(deviceGuid, brandId) : null);

            return DatastoreManager.Instance.Initialize(new SQLScripts().SortedScripts);
        }

        /// <summary>
        /// Makes the licence manager of the application current: the cloud licence, with its state
        /// kept in the settings database; returns once the manager's first check has ended.
        /// </summary>
        public void SetLicenseManager()
        {
            CumulusAPI.Scheme = Cumulus_Scheme;
            CumulusAPI.ProductionHost = Cumulus_Host;
            CumulusAPI.StagingHost = Cumulus_StagingHost;

            // The manager checks the licence on a thread of its own; its state is read once that
            // check has ended (the check raises OnLicenseCheck last, whatever its outcome).
            var manager = new CumulusLicenseManager(Features(), new CumulusData(), null);
            var checkedOnce = new ManualResetEvent(false);
            manager.OnLicenseCheck += (sender, e) => checkedOnce.Set();
            LicenseManager.Initialize(manager, new Registrystore());
            checkedOnce.WaitOne();
        }

        /// <summary>
        /// The features of the standard product; every feature is listed once.
        /// </summary>
        private static FeatureList Features()
        {
            var on = new[] { FeatureIdentifiers.VisibleUI, FeatureIdentifiers.AllowGracePeriod, FeatureIdentifiers.SBA_PushPolicy, FeatureIdentifiers.ICM,
                             FeatureIdentifiers.AR_Protection, FeatureIdentifiers.TELEM_Datalake, FeatureIdentifiers.TELEM_ET1, FeatureIdentifiers.TELEM_GoogleAnalytics };
            var visible = new[] { FeatureIdentifiers.SBA_PushPolicy, FeatureIdentifiers.ICM, FeatureIdentifiers.AR_Protection,
                                  FeatureIdentifiers.TELEM_Datalake, FeatureIdentifiers.TELEM_GoogleAnalytics };

            FeatureList list = new FeatureList();
            for (FeatureIdentifiers id = 0; id < FeatureIdentifiers.COUNT; id++)
            {
                list.Add(new Feature(id, Array.IndexOf(visible, id) >= 0 ? Visibility.Visible : Visibility.Collapsed, Array.IndexOf(on, id) >= 0));
            }
            return list;
        }

        protected EnvironmentSettings() { }
    }
}

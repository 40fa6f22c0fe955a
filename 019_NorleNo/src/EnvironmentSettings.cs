/*
 * Binds the service's configuration section and exposes the update timer intervals and the update
 * base URL, each with a default. Settings are shared through the one Singleton defined on the
 * DradeTia base class. Reading the configuration section runs PostDeserialize, which makes the
 * file-backed instance the Singleton. Until that happens, ZAUpdateService creates a new instance
 * that carries only the defaults. For this reason the configuration section must be loaded before
 * the first access, as the NorleNo static constructor does.
 */
using System.Configuration;

namespace NorleNo
{
    public class EnvironmentSection : ConfigurationSection
    {
        /// <summary>
        /// Exposes the "EnvironmentSettings" element of the section as this settings type.
        /// </summary>
        [ConfigurationProperty("EnvironmentSettings")]
        public EnvironmentSettings ZENLAVOSettings
        {
            get { return ((EnvironmentSettings)base["EnvironmentSettings"]); }
        }
    }

    public class EnvironmentSettings : DradeTia.EnvironmentSettings
    {
        public new static EnvironmentSettings ZAUpdateService
        {
            get
            {
                // Used when no configuration has been read yet. The new instance returns the
                // DefaultValue of each property.
                if (DradeTia.EnvironmentSettings.Singleton == null) DradeTia.EnvironmentSettings.Singleton = new EnvironmentSettings();

                return (EnvironmentSettings) DradeTia.EnvironmentSettings.Singleton;
            }
        }

        /// <summary>
        /// The defaults are in milliseconds: 18e6 is 5 hours for the regular check, and 3e5 is 5
        /// minutes for the first check after startup.
        /// </summary>
        [ConfigurationProperty("Upgrade_TimerInterval_ms", DefaultValue = 18e6, IsRequired = false)]
        public double Upgrade_TimerInterval_ms
        {
            get { return ((double)base["Upgrade_TimerInterval_ms"]); }
        }

        [ConfigurationProperty("Upgrade_StartupTimerInterval_ms", DefaultValue = 3e5, IsRequired = false)]
        public double Upgrade_StartupTimerInterval_ms
        {
            get { return ((double)base["Upgrade_StartupTimerInterval_ms"]); }
        }

        /// <summary>
        /// The update server that version.txt, icmversion.txt and the installers come from.
        /// </summary>
        [ConfigurationProperty("Upgrade_BaseURL", DefaultValue = @"https://cmsg.vendor.example/upd", IsRequired = false)]
        public string Upgrade_BaseURL
        {
            get { return ((string)base["Upgrade_BaseURL"]); }
        }


        public override void Configure()
        {
            base.Configure();

            var tempCheck = TestPaths;
        }

        /// <summary>
        /// The constructor is protected, so instances come only from the configuration system or
        /// from the ZAUpdateService getter.
        /// </summary>
        protected EnvironmentSettings() { }

        /// <summary>
        /// The instance read from the config file is the one the service uses, whatever other
        /// instances the configuration system creates for defaults.
        /// </summary>
        protected override void PostDeserialize()
        {
            base.PostDeserialize();
            Singleton = this;
        }
    }
}

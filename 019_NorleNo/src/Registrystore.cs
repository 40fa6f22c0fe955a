/*
 * Reads the service's registry values on top of DradeTia.Registrystore: version, brand, bundle
 * flags, marketing codes, device id and product mode, each with a default for an absent value. It
 * also reads and writes the available version for the main product and for the ICM component under
 * separate keys. The device id is cached in the instance until ResetCache clears it.
 */
using Microsoft.Win32;
using System;
using DradeTia;
using static NorleNo.EnvironmentSettings;
using static DradeTia.OSUtils;

namespace NorleNo
{
    public class Registrystore : DradeTia.Registrystore
    {
        public Registrystore() : base() { }

        private const string KEY_Version = @"Version";
        private const string KEY_AvailableVersion = @"AvailableVersion"; 
        private const string KEY_PartnerID = @"partnerId";
        private const string DEFAULT_PartnerID = @"ZA";
        private string _deviceGUID = null;
        private const string ZAICM_REG_KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Weldevel\ZAICM";

        public string DeviceGUID
        {
            get
            {
                if (_deviceGUID == null)
                {
                    // Reads the "SI" value. When that value is absent, a fixed default string is
                    // used. Each new Registrystore has its own cache.
                    _deviceGUID = Get(ZAUpdateService.APP_LM_REG_KEY, @"SI", @"NOSI46833F5C401FA804BDEF7A829670");
                }

                return _deviceGUID;
            }
        }

        /// <summary>
        /// The default "ZA" applies when the value is absent. The result is upper-cased, so brand
        /// comparisons elsewhere ignore case.
        /// </summary>
        public string BrandID => Get(ZAUpdateService.APP_LM_REG_KEY, KEY_PartnerID, DEFAULT_PartnerID)?.ToUpper();
        /// <summary>
        /// The nullable false default makes an absent value read as false.
        /// </summary>
        public bool IsBundleForTelco => Get(ZAUpdateService.APP_LM_REG_KEY, @"IsBundleForTelco", (bool?)false).Value;
        public bool IsBundle => Get(ZAUpdateService.APP_LM_REG_KEY, @"IsBundle", (bool?)false).Value;

        public Version ICMVersion => Get(ZAICM_REG_KEY, KEY_Version, VERSION_NONE);

        public Version ICMAvailableVersion
        {
            get => Get(ZAICM_REG_KEY, KEY_AvailableVersion, VERSION_NONE);
            set => Set(ZAICM_REG_KEY, KEY_AvailableVersion, value);
        }


        public Version Version => Get(ZAUpdateService.APP_LM_REG_KEY, KEY_Version, VERSION_NONE);

        public Version AvailableVersion 
        { 
            get => Get(ZAUpdateService.APP_LM_REG_KEY, KEY_AvailableVersion, VERSION_NONE); 
            set => Set(ZAUpdateService.APP_LM_REG_KEY, KEY_AvailableVersion, value); 
        }

        public string MID => Get(ZAUpdateService.APP_LM_REG_KEY, MarketingUtils.REG_ENTRY_MID, MarketingUtils.DEFAULT_MID);
        public string CGID => Get(ZAUpdateService.APP_LM_REG_KEY, MarketingUtils.REG_ENTRY_CGID, MarketingUtils.DEFAULT_CGID);

        /// <summary>
        /// An absent value reads as -1; DataLakeManager.SubmitCrash checks for -1 before using the
        /// value.
        /// </summary>
        public int ZAProductMode => Get(ZAUpdateService.ZA_LM_REG_KEY, @"ProductMode", (int?)-1).Value;

        /// <summary>
        /// Clears the cached device id, so the next read of DeviceGUID goes back to the registry.
        /// </summary>
        protected override void ResetCache(object sender, EventArgs e)
        {
            _deviceGUID = null;
        }

        protected override bool DoesCache() { return true; }
    }
}

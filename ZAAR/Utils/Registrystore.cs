using System;
using License;

namespace ZAAR.Utils
{
    /// <summary>
    /// The application's values under APP_LM_REG_KEY, which also describe the product to the
    /// licence manager.
    /// </summary>
    public class Registrystore : DradeTia.Registrystore, IProductData
    {
        private const string KEY_PartnerID = @"partnerId";
        private const string DEFAULT_PartnerID = @"ZA";
        private string _deviceGUID = null;

        private static string Key => EnvironmentSettings.ZAAR.APP_LM_REG_KEY;

        /// <summary>
        /// Cached per instance until ResetCache clears it. The literal is the fallback when the SI
        /// value is absent.
        /// </summary>
        public string DeviceGUID
        {
            get
            {
                if (_deviceGUID == null)
                {
                    _deviceGUID = Get(Key, @"SI", @"NOSI46833F5C401FA804BDEF7A829670");
                }

                return _deviceGUID;
            }
        }

        /// <summary>
        /// Upper-cased; "ZA" when absent.
        /// </summary>
        public string BrandID => Get(Key, KEY_PartnerID, DEFAULT_PartnerID)?.ToUpper();
        public bool IsBundle => Get(Key, @"IsBundle", (bool?)false).Value;
        public bool IsBundleForTelco => Get(Key, @"IsBundleForTelco", (bool?)false).Value;

        /// <summary>
        /// The activation key stored by the installer, for automatic activation.
        /// </summary>
        public string OTP => Get(Key, @"OTP", (string)null);

        protected override void ResetCache(object sender, EventArgs e)
        {
            _deviceGUID = null;
        }

        protected override bool DoesCache() { return true; }
    }
}

/*
 * An Updater for the main product. It reads the installed version from the product's registry
 * Version value and fetches version.txt and the ZenlavoSetup installer from the base URL under the
 * OEM folder. Installs bundled for telcos are never updated here. The installer's silent-mode
 * arguments depend on the brand.
 */
using Microsoft.Win32;
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using static NorleNo.EnvironmentSettings;
using DradeTia;

namespace NorleNo
{
    public class ZENLAVOUpdater : Updater
    {
        protected static string BASEURL => ZAUpdateService.Upgrade_BaseURL;

        public static ZENLAVOUpdater Instance => SingletonImpl.instance;

        private class SingletonImpl
        {
            public static readonly ZENLAVOUpdater instance = new ZENLAVOUpdater();
        }

        protected override bool CanUpdate
        {
            get
            {
                // Telco bundles are excluded first; for every other install, the base class
                // decides.
                if (new Registrystore().IsBundleForTelco)
                {
                    return false;
                }

                return base.CanUpdate;
            }
        }
        protected override System.Version CurrentVersion => new Registrystore().Version;
        protected override string InstallerParameters
        {
            get
            {
                // BrandID is upper-cased, so a registry value of "zamm" also adds "/monitor".
                if (new Registrystore().BrandID.Equals(@"ZAMM"))
                {
                    return @"/monitor /S";
                }
                else
                {
                    return @"/S";
                }
            }
        }
        protected override bool AvailableInstallerVersion(out System.Version version)
        {
            bool returnValue = base.AvailableInstallerVersion(out version);

            // When a version is found it is stored; otherwise the installed version is stored as
            // available.
            if (returnValue)
            {
                new Registrystore().AvailableVersion = version;
                return returnValue;
            }
            else
            {
                new Registrystore().AvailableVersion = CurrentVersion;
            }
            return returnValue;
        }
        protected override string OEM => base.OemForWebLookup(new Registrystore().BrandID, false);
        protected override string VersionURL => string.Format(@"{0}/{1}/version.txt", BASEURL, OEM);
        protected override string DownloadFormat => string.Format(@"{0}/{1}/ZenlavoSetup_{2}.exe", BASEURL, OEM, VERSION_FORMAT);
        /// <summary>
        /// The installer is saved under the data directory's "upgrade" folder. ICMInstaller uses a
        /// different file name in that folder, so the two downloads do not overwrite each other.
        /// </summary>
        protected override string InstallerFilePath => System.IO.Path.Combine(EnvironmentSettings.Common.DataDirectory, "upgrade", "UpgradeZenlavo.exe");

    }
}

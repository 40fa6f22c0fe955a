/*
 * An Updater for the ICM component. It reads the installed version from the ICM registry key and
 * fetches icmversion.txt and the ZaIcmSetup installer from the base URL under the OEM folder.
 * After each version lookup it records the available version in the registry. One instance is
 * created, the first time Instance is read.
 */
using Microsoft.Win32;
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using DradeTia;
using static DradeTia.EnvironmentSettings;

namespace NorleNo
{
    public class ICMInstaller : Updater
    {
        private static readonly System.Version NOT_SELF_UPGRADING = new System.Version(2, 2, 18);

        protected static string BASEURL => EnvironmentSettings.ZAUpdateService.Upgrade_BaseURL;

        public static ICMInstaller Instance => SingletonImpl.instance;

        /// <summary>
        /// Keeping the instance in a nested class means it is created on the first read of Instance
        /// rather than when ICMInstaller is first touched.
        /// </summary>
        private class SingletonImpl
        {
            public static readonly ICMInstaller instance = new ICMInstaller();
        }

        protected override System.Version CurrentVersion => new Registrystore().ICMVersion;
        protected override bool AvailableInstallerVersion(out System.Version version)
        {
            bool returnValue = base.AvailableInstallerVersion(out version);

            // When the base class finds a published version, that version is stored. Otherwise the
            // installed version is stored, so the registry never keeps a stale offer.
            if (returnValue)
            {
                new Registrystore().ICMAvailableVersion = version;
                return returnValue;
            }
            else
            {
                new Registrystore().ICMAvailableVersion = CurrentVersion;
            }
            return returnValue;
        }

        protected override bool CanUpdate 
        {
            get 
            {
                // Once the installed ICM version is above 2.2.18, this updater stops, whatever the
                // base class would allow. At 2.2.18 or lower, the base class decides.
                if (CurrentVersion.NewerThan(NOT_SELF_UPGRADING))
                {
                    return false;
                }

                return base.CanUpdate; 
            }
        }
        protected override string OEM => base.OemForWebLookup(new Registrystore().BrandID, false);
        protected override string VersionURL => string.Format(@"{0}/{1}/icmversion.txt", BASEURL, OEM);
        protected override string DownloadFormat => string.Format(@"{0}/{1}/ZaIcmSetup_{2}.exe", BASEURL, OEM, VERSION_FORMAT);
        protected override string InstallerFilePath => System.IO.Path.Combine(EnvironmentSettings.Common.DataDirectory, "upgrade", "ZaIcmInstaller.exe");

    }
}

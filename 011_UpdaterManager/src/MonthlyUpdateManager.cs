/*
 * Rewrites the update destination tag when monthly updates are switched on in the registry.
 * Initialize reads the MonthlyUpdate flag and, if it is set, reads the endpoint version and the
 * updater version. It then replaces Updatability.Destination through GetMonthlyUpdateUpdaterTag.
 * Only the version equal to FermiumHF1Version gets a new tag: the policy tag is looked up in the
 * configured pattern table and then given a "_v" suffix; any other version leaves the tag as it
 * is.
 */
using System;
using System.Text.RegularExpressions;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;

namespace UpdaterManager
{
    public class MonthlyUpdateManager
    {
        public static string GetMonthlyUpdateUpdaterTag(string updaterTag, string EPVersion, string updaterVersion)
        {
            // With no updater version the suffix falls back to "1", so a tag that maps to "abc"
            // becomes "abc_v1".
            if (String.IsNullOrEmpty(updaterVersion))
                updaterVersion = Constants.UpdaterDefaultVersion;

            if (EPVersion == Constants.FermiumHF1Version)
            {
                var monthlyUpdaterTag = GetMonthlyUpdateTag(updaterTag);
                // If no pattern matches, the tag is null, and formatting turns it into an empty
                // string, which gives "_v1".
                return String.Format(String.Format("{0}_v{1}", monthlyUpdaterTag, updaterVersion));
            }
            else
            {
                return updaterTag;
            }
        }

        public static string GetMonthlyUpdateTag(string policyTag)
        {
            foreach (var tag in ConfigurationManager.Instance.TagMapping)
            {
                // The first matching pattern wins; a missing tag is matched as an empty one.
                if (tag.Key.Match(policyTag ?? string.Empty).Success)
                {
                    return tag.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// The rewritten Destination is the same setting that Updater passes after -v and that the
        /// heartbeat telemetry reports.
        /// </summary>
        public static void Initialize()
        {
            var regvalue = Utilities.ReadSoftwareRegistryKeyValue(Constants.TPCommonRegKey, Constants.MonthlyUpdate) as string;
            if (!String.IsNullOrEmpty(regvalue))
            {
                string version = Utilities.ReadSoftwareRegistryKeyValue(Utilities.EPRegKey, "Version") as string;;
                var updaterVersion = Utilities.ReadSoftwareRegistryKeyValue(Constants.UpdaterRegKey, Constants.UpdateVersion) as string;
                SettingsProvider.Instance.Updatability.Destination = GetMonthlyUpdateUpdaterTag(SettingsProvider.Instance.Updatability.Destination, version, updaterVersion);
            }
        }
    }
}

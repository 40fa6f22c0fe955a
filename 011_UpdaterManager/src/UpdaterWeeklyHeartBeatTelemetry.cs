/*
 * Fills the payload of the weekly heartbeat with the updater's current configuration, taken from
 * settings and the registry when the task is built. It reports the secret, a version flag made
 * from the release name and the destination, the telemetry and update switches, the update
 * interval and the download connector.
 */
using System;
using WeldeVel.ThreatEmulation.Infrastructure.Configuration;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using Telemetry.Core.Tasks;

namespace UpdaterManager 
{
    public class UpdaterWeeklyHeartBeatTelemetry : WeeklyPingTask
    {
        public UpdaterWeeklyHeartBeatTelemetry(string name, Enum type, string ck)
            : base(name, type)
        {
            _data.ck = ck;
            string versionFlag = GetDefaultProductVersion();
            if (!String.IsNullOrEmpty(SettingsProvider.Instance.Updatability.Destination))
                versionFlag = String.Format("{0}_{1}", versionFlag, SettingsProvider.Instance.Updatability.Destination).ToLower();

            _data.strField6 = versionFlag;
            _data.strField7 = SettingsProvider.Instance.AllowTelemetry.ToString();
            _data.strField8 = SettingsProvider.Instance.Updatability.Enabled.ToString();
            // When IntervalHours is unset this reports six hours, the interval that Updater.Run
            // falls back to.
            _data.intField2 = SettingsProvider.Instance.Updatability.IntervalHours ?? 6;
            // When the registry has no connector value, the report uses the default "FDT".
            _data.strField10 = (Utilities.ReadSoftwareRegistryKeyValue(Constants.UpdaterRegKey, Constants.DownloadCenterConnector) as string) ?? Constants.DownloadCenterConnectorDefault;
        }

        private static String GetDefaultProductVersion()
        {
            string releaseName = Utilities.ReadSoftwareRegistryKeyValue(Utilities.EPRegKey, "ReleaseName") as string;
            // With no release name and no destination, the version flag stays null.
            if (String.IsNullOrEmpty(releaseName))
                return null;
            return releaseName.ToLower();
        }
    }
}

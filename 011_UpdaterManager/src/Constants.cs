/*
 * Holds the shared literals for the updater: the registry keys and value names it reads, the
 * defaults used when those values are missing, and the one product version that turns on
 * monthly-update tag rewriting. MonthlyUpdateManager, Updater and the heartbeat telemetry all read
 * these values.
 */
namespace UpdaterManager
{
    public static class Constants
    {
        #region updater

        public static readonly string UpdaterDefaultVersion = "1";
        /// <summary>
        /// MonthlyUpdateManager compares this exactly, as an ordinal string, against the endpoint
        /// "Version" value read from the registry.
        /// </summary>
        public static readonly string FermiumHF1Version = "80.70.0247";

        public static readonly string MonthlyUpdate = "MonthlyUpdate";
        public static readonly string UpdateVersion = "UpdaterVersion";

        public static readonly string TPCommonRegKey = @"SOFTWARE\WeldeVel\Endpoint Security\TPCommon";
        public static readonly string UpdaterRegKey = @"SOFTWARE\WeldeVel\Endpoint Security\TPCommon\Updater";

        public static readonly string DownloadCenterConnectorDefault = "FDT";
        public static readonly string DownloadCenterConnector = "DownloadCenterConnector";
        /// <summary>
        /// %PROGRAMFILES% is expanded by Updater.Run, and only when the registry gives no
        /// UpdaterExecutePath.
        /// </summary>
        public static readonly string DefaultUpdaterPath = @"%PROGRAMFILES%\WeldeVel\Endpoint Security\TPCommon\Updater\Updater\EPNetUpdater.exe";
        public static readonly string UpdaterExecutePathRegValue = "UpdaterExecutePath";

        #endregion

    }
}

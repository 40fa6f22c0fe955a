/*
 * Holds shared string constants: registry-style key paths and value names, database file names,
 * folder names that PathProvider joins under the data directory, a signer name and log locations.
 * Because these are const, each value is copied into every assembly that uses it at compile time.
 * Changing one therefore needs those assemblies rebuilt.
 */
namespace RemediationCommon
{
    public class Constants
    {
        public const string RemediationInstallDirRegistryPath = "WeldeVel\\Endpoint Security\\Remediation";
        public const string ReputationInstallDirRegistryPath = "WeldeVel\\Endpoint Security\\Reputation";
        public const string TPCommonInstallDirRegistryPath = "WeldeVel\\Endpoint Security\\TPCommon";
        public const string DisplayHiddenButtonsRegistryName = "DisplayHiddenButtons";
        public const string IncidentStatisticsRegistryName = "IncidentStatisticsLastUpdate";
        public const string SBAStandaloneRegistryPath = "WeldeVel\\EFR";
        public const string SBAStandaloneRegistryName = "EFRInstallMode";
        public const string SBAStandaloneRegistryValue = "Standalone";
        public const string InstallDirRegistryName = "InstallDir";
        public const string SkipSignatureRegistryName = "SkipSignatureCheck";
        public const string DbFileName = "RemediationDB.sdf";
        public const string LastDBFileName = "LastRemediationDB.sdf";
        public const string OrigDBFileName = "OriginalRemediationDB.sdf";
        public const string WorkingFolder = "Working";
        public const string CorruptedBackupFolder = "CorruptedBackup";
        public const string CPsignature = "WeldeVel Software Technologies Ltd.";
        /// <summary>
        /// The %ProgramData% token is kept literal here and becomes a real path only after
        /// environment-variable expansion.
        /// </summary>
        public const string LogDataPath = "%ProgramData%\\Weldevel\\Endpoint Security\\Remediation";
        public const string Log4netFile = "Log4net.config";
        public const string JsonLibDirectoryName = "Json_Net";
    }
}

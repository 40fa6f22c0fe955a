/*
 * Builds remediation paths from the current settings policy. Each property rereads the settings on
 * every access, so later policy changes show up in the paths.
 */
using RemediationCommon;
using System.IO;

namespace RemediationCommon
{
    public static class PathProvider
    {
        public static string DataFolder => SettingsPolicyProvider.Instance.SettingsPolicies.Settings.DataDirectory;
        public static string QuarantineFolder => 
            SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.QuarantinePolicy.QuarantineFolder;

        /// <summary>
        /// Relative names go under the quarantine folder; for example, abc.zip with folder C:\Q
        /// gives C:\Q\abc.zip. Rooted paths are returned unchanged.
        /// </summary>
        public static string QuarantineFullPath(string fileName)
        {
            if (!Path.IsPathRooted(fileName))
            {
                return Path.Combine(QuarantineFolder, fileName);
            }
            else
            {
                return fileName;
            }
        }

        public static string WorkingFolder => Path.Combine(DataFolder, Constants.WorkingFolder);
        public static string CorruptedBackupFolder => Path.Combine(DataFolder, Constants.CorruptedBackupFolder);
    }
}

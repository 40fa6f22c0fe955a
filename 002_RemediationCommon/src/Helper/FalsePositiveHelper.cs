using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using EPNetUtils.Entities;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using FR.Entities.Core;
using ReputationProvider.Entities.TC.Enum;

namespace RemediationCommon.Helper
{
    /// <summary>
    /// Decides whether a file or process must be left alone: the agent's own self-protected
    /// files, this process, and whatever the exclusion list names by path, folder, extension,
    /// hash or signer, and a file that the reputation service knows as good.
    /// </summary>
    public static class FalsePositiveHelper
    {
        private static readonly Type _source = typeof(FalsePositiveHelper);

        public static bool CheckFalsePositiveDeletion(string path, string md5, IEnumerable<string> hashes, bool ignoreReputation)
        {
            bool result = IsSelfProtected(path) || IsExcluded(path, hashes.Concat(new[] { md5 })) || IsKnownGood(md5, ignoreReputation);
            CallbackLogManager.Instance.InfoFormat(_source, "False positive deletion check for '{0}': {1}", path, result);
            return result;
        }

        public static bool CheckFalsePositiveTermination(string path, int pid, bool ignoreReputation)
        {
            HashDetails details = null;
            try
            {
                details = HashDetailsHelper.GetHashDetails(path);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.InfoFormat(_source, "No hashes for '{0}': {1}", path, ex.Message);
            }

            IEnumerable<string> hashes = details == null ? Enumerable.Empty<string>() : details.ToIEnumerableString();
            bool result = pid == Process.GetCurrentProcess().Id || IsSelfProtected(path) || IsExcluded(path, hashes)
                || (details != null && IsKnownGood(details.Md5, ignoreReputation));
            CallbackLogManager.Instance.InfoFormat(_source, "False positive termination check for '{0}' ({1}): {2}", path, pid, result);
            return result;
        }

        /// <summary>
        /// Asks the reputation service, unless the caller ignores reputation or the policy's
        /// CheckReputationByDefault is off.
        /// </summary>
        private static bool IsKnownGood(string md5, bool ignoreReputation)
        {
            EFRPolicyRemediationPolicyExclusionPolicy exclusionPolicy = SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.ExclusionPolicy;
            if (ignoreReputation || exclusionPolicy == null || !exclusionPolicy.CheckReputationByDefault)
                return false;
            var reputation = new FRService.Library.FRService().GetFileReputation(md5);
            CallbackLogManager.Instance.InfoFormat(_source, "Reputation of {0}: {1} {2}", md5, reputation.ResponseCode, reputation.Classification);
            return reputation.ResponseCode == ResponseCode.Success && reputation.Classification == FileClassification.GoodFile;
        }

        private static bool IsSelfProtected(string path)
        {
            return SelfProtectionHelper.SelfProtectionFiles.Any(f => PathHelper.IsSame(f, path))
                || SelfProtectionHelper.SelfProtectionFolders.Any(d => IsUnder(path, d));
        }

        private static bool IsExcluded(string path, IEnumerable<string> hashes)
        {
            return ExclusionListHelper.Instance._exclusions.Any(e => Matches(e, path, hashes));
        }

        private static bool Matches(Exclusion exclusion, string path, IEnumerable<string> hashes)
        {
            string pattern = Environment.ExpandEnvironmentVariables(exclusion.Pattern);
            switch (exclusion.Type)
            {
                case ExclusionType.File:
                    return PathHelper.IsSame(pattern, path);
                case ExclusionType.Folder:
                    return IsUnder(path, pattern);
                case ExclusionType.FileExtension:
                    return string.Equals(Path.GetExtension(path).TrimStart('.'), pattern.TrimStart('.'), StringComparison.OrdinalIgnoreCase);
                case ExclusionType.MD5:
                case ExclusionType.SHA1:
                    return hashes.Any(h => string.Equals(h, pattern, StringComparison.OrdinalIgnoreCase));
                case ExclusionType.Certificate:
                    return IsSignedBy(path, pattern);
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when one of the path's parent folders is the folder (compared as PathHelper.IsSame
        /// compares a file exclusion).
        /// </summary>
        private static bool IsUnder(string path, string folder)
        {
            for (string dir = Path.GetDirectoryName(Path.GetFullPath(path)); dir != null; dir = Path.GetDirectoryName(dir))
                if (PathHelper.IsSame(dir, folder))
                    return true;
            return false;
        }

        private static bool IsSignedBy(string path, string signer)
        {
            try
            {
                return X509Certificate.CreateFromSignedFile(path).Subject.IndexOf(signer, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

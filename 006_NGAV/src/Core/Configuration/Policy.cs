/*
 * Holds the protection policy as a process-wide singleton and answers exclusion, confidence and
 * enforcement questions. Initialize takes two XML documents, a server policy and an enforcement
 * policy. It deserializes each one and keeps it only if it differs from the stored copy. It then
 * rebuilds the process exclusions, rule exclusions and the confidence-to-enforcement map from the
 * stored objects. The protection-type confidence table is read from a file once, when the
 * singleton is built. Initialize and the four lookup methods share one lock, so a lookup waits
 * rather than seeing a rebuild half done. The private helpers rely on the caller holding that
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using NGAV.Logging;
using NGAV.Core.Configuration.Parser;
using NGAV.Const;
using NGAV.Core.Signatures.Parser;
using NGAV.Helpers;
using NGAV.Core.Reporting;
using EPNetUtils.Helper;
using NGAV.Tool.AutomationEnvironment;

namespace NGAV.Core.Configuration
{
    public class Policy
    {
        private static Type _source = typeof(Policy);
        /// <summary>
        /// Built eagerly by the static initializer. The constructor is private, so this is the only
        /// instance.
        /// </summary>
        private static readonly Policy _instance = new Policy();


        public static Policy Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Rebuilt on every Initialize from the server policy's backup process list. Read by
        /// IsProcExcluded.
        /// </summary>
        private List<ExclusinProc> _processExclusion;
        /// <summary>
        /// Enforcement policy. It supplies the experimental-signature and machine-learning flags
        /// and the enforcement action for each confidence level.
        /// </summary>
        private NGAVpolicy _ngavPolicy;
        /// <summary>
        /// Server policy. Its backup process list is the source of both process and rule
        /// exclusions.
        /// </summary>
        private NgavPolicyFromServer _ngavPolicyFromServer;
        /// <summary>
        /// Confidence ranges per protection type, in separate Low, Medium and High lists. Loaded
        /// only by SetProtectionTypeByConfidence.
        /// </summary>
        private ProtectionTypesByConfidence _protectionTypesByConfidence;
        /// <summary>
        /// Rule names taken from signer fields by AddToExcludedRules. The default comparer makes
        /// IsRuleExcluded an exact, case-sensitive match.
        /// </summary>
        private HashSet<string> _excludedRules { get; set; }
        /// <summary>
        /// Filled only by SetEnforcement. Until it runs the map is empty and every lookup falls
        /// back to Ignore.
        /// </summary>
        private Dictionary<DetectionConfidence, EnforcementType> _enforcements;
        /// <summary>
        /// Taken by Initialize and by every lookup method that reads the fields above.
        /// </summary>
        private object _lock = new object();
        public bool ExperimentalSignatures { get; set; }
        public bool MachineLearningValidation { get; set; }


        /// <summary>
        /// Starts with empty policies and collections, so lookups work before Initialize. Nothing
        /// is excluded and every enforcement resolves to Ignore.
        /// </summary>
        private Policy()
        {
    
            _processExclusion = new List<ExclusinProc>();
            _ngavPolicy = new NGAVpolicy();
            _ngavPolicyFromServer = new NgavPolicyFromServer();
            _protectionTypesByConfidence = new ProtectionTypesByConfidence();
            _excludedRules = new HashSet<string>();
            _enforcements = new Dictionary<DetectionConfidence, EnforcementType>();
            ExperimentalSignatures = false;
            MachineLearningValidation = false;

            // This is the only call that loads the confidence table. On failure the exception is
            // reported and the table created above is kept.
            SetProtectionTypeByConfidence();
        }

        /// <summary>
        /// Either argument may be null or empty to keep the policy already stored. Exclusions and
        /// enforcement are rebuilt even when neither policy changed.
        /// </summary>
        public void Initialize(string policyFromServer, string policyViaExclusions)
        {
            lock (_lock)
            {
                try
                {
                    Load(policyFromServer, policyViaExclusions);
                    Logger.Instance.Log(LogLevel.Info, _source, "Policy initialized");
                }
                catch (Exception e)
                {
                    // Exceptions are reported and swallowed. Steps of Load after the failing one
                    // do not run, so their state stays as the previous run left it.
                    string strException = "Can't load Policy";
                    ReporteringTelemetry.ReportException(_source, e, TelemetryStability.Exception, strException);
                }
            }
        }

        public bool IsRuleExcluded(string ruleID)
        {
            lock (_lock)
            {
                bool isExcluded = _excludedRules.Contains(ruleID);

                if (isExcluded)
                {
                    Logger.Instance.Log(LogLevel.Info, _source, "Ignoring RuleID: {0}, due to exclusion", ruleID);
                }

                return isExcluded;
            }
        }

        public bool IsProcExcluded(string path, string md5, string signer)
        {
            lock (_lock)
            {
                // The first matching exclusion wins. An empty field in an exclusion acts as a
                // wildcard. A field that is set must equal the process's value exactly, with case
                // sensitivity.
                foreach (var exlusinProc in _processExclusion)
                {
                    // Example: an exclusion built from "a.exe" has only FileName set, so
                    // "C:\x\a.exe" matches through Path.GetFileName whatever its MD5 or signer.
                    // One built from "C:\x\a.exe" has Path set instead, and the full path must be
                    // equal.
                    if ((string.IsNullOrEmpty(exlusinProc.FileName) || exlusinProc.FileName == Path.GetFileName(path))
                        && (string.IsNullOrEmpty(exlusinProc.Path) || exlusinProc.Path == path)
                        && (string.IsNullOrEmpty(exlusinProc.MD5) || exlusinProc.MD5 == md5)
                        && (string.IsNullOrEmpty(exlusinProc.Signer) || exlusinProc.Signer == signer))
                    {
                        Logger.Instance.Log(LogLevel.Info, _source,
                            "Ignoring Indicators for process Path: {0} MD5: {1} Signer: {2}, due to exclusion", path, md5, signer);
                        return true;
                    }
                }

                return false;
            }
        }

        public DetectionConfidence GetDetectionConfidenceByProtectionType(RuleMetadata ruleMetadata)
        {
            lock (_lock)
            {
                // Lists are tried Low, then Medium, then High, and the first hit wins. A type and
                // confidence that fall in ranges of several levels get the lowest level. If
                // nothing matches, the result stays Unknown.
                DetectionConfidence detectionConfidence = DetectionConfidence.Unknown;

                if (ExistInProtectionType(_protectionTypesByConfidence.Low.ProtectionTypes, ruleMetadata))
                {
                    detectionConfidence = DetectionConfidence.Low;
                }
                else if (ExistInProtectionType(_protectionTypesByConfidence.Medium.ProtectionTypes, ruleMetadata))
                {
                    detectionConfidence = DetectionConfidence.Medium;
                }
                else if (ExistInProtectionType(_protectionTypesByConfidence.High.ProtectionTypes, ruleMetadata))
                {
                    detectionConfidence = DetectionConfidence.High;
                }

                Logger.Instance.Log(LogLevel.Info, _source, "Detection confidence for RuleName: {0} ProtectionType: {1} set To: {2}", ruleMetadata.name, ruleMetadata.ProtectionType, detectionConfidence.ToString());
                return detectionConfidence;
            }
        }

        public EnforcementType GetEnforcementType(DetectionConfidence detectionConfidence)
        {
            lock (_lock)
            {
                EnforcementType enforcementType = EnforcementType.Unknown;

                // Unknown confidence is never a key, and the map is empty before SetEnforcement
                // runs. Both cases resolve to Ignore.
                if (!_enforcements.TryGetValue(detectionConfidence, out enforcementType))
                {
                    Logger.Instance.Log(LogLevel.Warn, _source, "Cannot find enforcement type for detection Confidence: {0} setting default to Ignore", detectionConfidence.ToString());
                    enforcementType = EnforcementType.Ignore;
                }
                Logger.Instance.Log(LogLevel.Warn, _source, "Enforcement type for DetectionConfidence: {0} is: {1}", detectionConfidence.ToString(), enforcementType.ToString());
                return enforcementType;
            }
        }
        #region Private Functions

        /// <summary>
        /// Order matters here. Both policies must be stored before SetExclusions reads the server
        /// policy and SetEnforcement reads the enforcement policy.
        /// </summary>
        private void Load(string policyFromServer, string policyViaExclusions)
        {
            LoadPolicy(policyFromServer);
            LoadPolicyViaExclusions(policyViaExclusions);
            SetExclusions();
            SetEnforcement();
        }

        private void LoadPolicyViaExclusions(string policyViaExclusions)
        {
            // An empty string keeps the stored enforcement policy. Otherwise the stored policy is
            // replaced only if the new one differs.
            if (string.IsNullOrEmpty(policyViaExclusions))
            {
                Logger.Instance.Log(LogLevel.Info, _source, "PolicyViaExclusions is empty, there are no changes to the policy");
                return;
            }

            Logger.Instance.Log(LogLevel.Info, _source, "policyViaExclusions: {0}", policyViaExclusions);
            NGAVpolicy ngavPolicy = XMLHelper.XMLDeserializeObject<NGAVpolicy>(policyViaExclusions);
            
            // This runs before the change check, so an arrival is recorded even when the policy is
            // unchanged.
            AutomationEnvironmentActions.UpdateLastPolicyArrival("LastEnforcementPolicy.xml", policyViaExclusions);

            if (IsTheSamePolicyViaExclusions(ngavPolicy))
            {
                Logger.Instance.Log(LogLevel.Info, _source, "policyViaExclusions will not enforced there are no changes to the policy");
                return;
            }
            _ngavPolicy = ngavPolicy;
        }

        private bool IsTheSamePolicyViaExclusions(NGAVpolicy newPolicy)
        {
            if (_ngavPolicy == null)
                return false;
            // Both objects are serialized with the same options and compared lowercased. Policies
            // that differ only in letter case therefore count as the same.
            var originalPolicy = XMLHelper.XMLSerialize(_ngavPolicy, true, false);
            var strNewPolicy = XMLHelper.XMLSerialize(newPolicy, true, false);
            return strNewPolicy.ToLower() == originalPolicy.ToLower();
        }


        private void LoadPolicy(string policyFromServer)
        {
            // An empty string keeps the stored server policy and skips the arrival and
            // engine-status updates below.
            if (string.IsNullOrEmpty(policyFromServer))
            {
                Logger.Instance.Log(LogLevel.Info, _source, "PolicyFromServer is empty, there are no changes to the policy");
                return;
            }

            Logger.Instance.Log(LogLevel.Info, _source, "policyFromServer: {0}", policyFromServer);
            NgavPolicyFromServer ngavPolicyFromServer = XMLHelper.XMLDeserializeObject<NgavPolicyFromServer>(policyFromServer);

            AutomationEnvironmentActions.UpdateLastPolicyArrival(Constants.ServerPolicyName, policyFromServer);
            // The engine status is set to started for every non-empty server policy, changed or
            // not.
            AutomationEnvironmentActions.UpdateEngineEnabled(EngineStatus.Started);

            if (IsTheSamePolicy(ngavPolicyFromServer))
            {
                Logger.Instance.Log(LogLevel.Info, _source, "policyFromServer will not enforced there are no changes to the policy");
                return;
            }
            _ngavPolicyFromServer = ngavPolicyFromServer;
        }

        private bool IsTheSamePolicy(NgavPolicyFromServer newPolicy)
        {
            if (_ngavPolicyFromServer == null)
                return false;
            var policyForServer = XMLHelper.XMLSerialize(_ngavPolicyFromServer, true, false);
            var strNewPolicy = XMLHelper.XMLSerialize(newPolicy, true, false);
            return strNewPolicy.ToLower() == policyForServer.ToLower();
        }

        private void SetExclusions()
        {
            // Both collections are cleared and refilled on every Initialize, so entries removed
            // from the server policy stop applying.
            _processExclusion.Clear();
            _excludedRules.Clear();
            AddToProcessExclusionByProcInfo();
            PrintPolicy();
        }

        private void SetEnforcement()
        {
            _enforcements.Clear();
            bool experimentalSignatures;
            // A flag whose text does not parse as a boolean keeps its previous value.
            // bool.TryParse accepts "true" or "false" in any letter case.
            if (bool.TryParse(_ngavPolicy.ExperimentalSignatures, out experimentalSignatures))
            {
                ExperimentalSignatures = experimentalSignatures;
            }


            bool mlEnabled;
            if (bool.TryParse(_ngavPolicy.MachineLearningValidation, out mlEnabled))
            {
                MachineLearningValidation = mlEnabled;
            }
            
            // All three levels are written each time, so after this only Unknown confidence falls
            // back to Ignore in GetEnforcementType.
            _enforcements[DetectionConfidence.High] = HelperEnum.FromEnforcementActionPolicyToEnum(_ngavPolicy.EnforcementActions.High);
            _enforcements[DetectionConfidence.Medium] = HelperEnum.FromEnforcementActionPolicyToEnum(_ngavPolicy.EnforcementActions.Medium);
            _enforcements[DetectionConfidence.Low] = HelperEnum.FromEnforcementActionPolicyToEnum(_ngavPolicy.EnforcementActions.Low);

            Logger.Instance.Log(LogLevel.Info, _source, "Seting enforcement for ExperimentalSignatures: {0} MachineLearningValidation: {1} High: {2} Medium:{3} Low: {4}",
                                                                                                                                            ExperimentalSignatures.ToString(),
                                                                                                                                            MachineLearningValidation.ToString(),
                                                                                                                                            _enforcements[DetectionConfidence.High].ToString(),
                                                                                                                                            _enforcements[DetectionConfidence.Medium].ToString(),
                                                                                                                                            _enforcements[DetectionConfidence.Low].ToString());
        }

        private void AddToProcessExclusionByProcInfo()
        {
            // Each process entry becomes a process exclusion, a rule exclusion, or neither.
            foreach (Process process in _ngavPolicyFromServer.AntiRansomeWare.BackupAndRestore.BackupProcessExclusion.BackupProcessList.Processes)
            {
                // The && operators short-circuit left to right. An entry with Path, Md5, Signer
                // and OriginalFileName all empty is skipped without calling AddToExcludedRules, as
                // is one whose signer equals Constants.CPsigner. Otherwise, a signer that
                // AddToExcludedRules accepts becomes a rule exclusion and is not added as a
                // process exclusion.
                if ((!string.IsNullOrEmpty(process.Path) ||
                    !string.IsNullOrEmpty(process.Md5) ||
                    !string.IsNullOrEmpty(process.Signer) ||
                    !string.IsNullOrEmpty(process.OriginalFileName)) &&
                    (process.Signer != Constants.CPsigner && !AddToExcludedRules(process.Signer)))
                {
                    // OriginalFileName only decides whether the entry is considered. It is not
                    // copied into the exclusion.
                    _processExclusion.Add(new ExclusinProc(process.Path, process.Md5, process.Signer));
                }
            }
        }

        /// <summary>
        /// Returns true only when the text contains Constants.ExcludedRuleName and also
        /// Constants.ExcludedRuleNameSeparator at a position after the first character. In that
        /// case the trimmed text after the first separator is stored as a rule name. An exception
        /// is reported and returns false.
        /// </summary>
        private bool AddToExcludedRules(string excludedRule)
        {
            bool isExcludedRuleName = false;
            try
            {
                if (string.IsNullOrEmpty(excludedRule))
                    return isExcludedRuleName;

                if (!excludedRule.Contains(Constants.ExcludedRuleName))
                    return isExcludedRuleName;

                var index = excludedRule.IndexOf(Constants.ExcludedRuleNameSeparator);
                // IndexOf gives -1 when the separator is absent and 0 when the text starts with
                // it. Both cases are rejected.
                if (index < 1)
                {
                    Logger.Instance.Log(LogLevel.Error, _source, "Cannot set rule exclusion becouse cannot find ExcludedRuleNameSeparator: {0} for ExcludedRuleName: {1}", Constants.ExcludedRuleNameSeparator, excludedRule);
                    return isExcludedRuleName;
                }

                // Example: if the separator starts at index 10, everything from 10 plus its length
                // to the end is taken, and " R1 " is stored as "R1". An empty remainder stores an
                // empty name.
                var ruleName = excludedRule.Substring(index + Constants.ExcludedRuleNameSeparator.Length);
                _excludedRules.Add(ruleName.Trim());
                isExcludedRuleName = true;
            }
            catch (Exception e)
            {
                var str = string.Format("Cannot set rule exclusion for ExcludedRule: {0}", excludedRule);
                ReporteringTelemetry.ReportException(_source, e, TelemetryStability.Exception, str);
            }

            return isExcludedRuleName;
        }


        private void PrintPolicy()
        {
            foreach (ExclusinProc exclusionProc in _processExclusion)
            {
                Logger.Instance.Log(LogLevel.Info, _source, "Adding process exclusion: Path: {0} FileName: {1} MD5: {2} Signer: {3}", exclusionProc.Path, exclusionProc.FileName, exclusionProc.MD5, exclusionProc.Signer);
            }

            foreach (string excludedRuleName in _excludedRules)
            {
                Logger.Instance.Log(LogLevel.Info, _source, "Adding rule exclusion: RuleName: {0}", excludedRuleName);
            }
        }

        private void SetProtectionTypeByConfidence()
        {
            try
            {
                // The file is read from Constants.CurrentDirectory at construction only, so later
                // edits to it are not picked up by this instance.
                var protectionTypesByConfidenceXml = File.ReadAllText(Path.Combine(Constants.CurrentDirectory, Constants.ProtectionTypeByConfidenceFileName));
                Logger.Instance.Log(LogLevel.Info, _source, "ProtectionTypeByConfidence: {0}", protectionTypesByConfidenceXml);
                _protectionTypesByConfidence = XMLHelper.XMLDeserializeObject<ProtectionTypesByConfidence>(protectionTypesByConfidenceXml);
            }
            catch (Exception exception)
            {
                ReporteringTelemetry.ReportException(_source, exception, TelemetryStability.Exception, "Failed to deserialize");
            }
        }

        private bool ExistInProtectionType(List<ProtectionType> protectionTypes, RuleMetadata ruleMetadata)
        {
            // A type matches when its stored lowercase name equals the rule's protection type
            // lowercased and the rule confidence lies in the inclusive range. For example, bounds
            // 0.5 and 0.8 accept 0.5 and 0.8 but not 0.81.
            foreach (ProtectionType protectionType in protectionTypes)
            {
                if (protectionType.Name == ruleMetadata.ProtectionType.ToString().ToLower()
                    && protectionType.Confidence.LowerBound <= ruleMetadata.confidence
                    && protectionType.Confidence.UpperBound >= ruleMetadata.confidence)
                {
                    return true;
                }
            }

            return false;
        }

        #endregion Private Functions
    }

    /// <summary>
    /// Criteria checked by IsProcExcluded. Empty strings act as wildcards there.
    /// </summary>
    public class ExclusinProc
    {
        public string MD5 { get; set; }

        public string Path { get; set; }

        public string FileName { get; set; }

        public string Signer { get; set; }

        /// <summary>
        /// The path argument is stored as Path when it contains a backslash and as FileName
        /// otherwise, and the other field stays empty. Hyphens are removed from MD5, so "AB-CD" is
        /// stored as "ABCD" and compared in that form.
        /// </summary>
        public ExclusinProc(string path, string md5, string signer)
        {
            Path = string.Empty;
            FileName = string.Empty;
            MD5 = string.Empty;
            if (path.Contains(@"\"))
            {
                Path = path;
            }
            else
            {
                FileName = path;
            }

            MD5 = md5;

            if (!string.IsNullOrEmpty(MD5))
            {
                MD5 = MD5.Replace("-", "");
            }

            Signer = signer;
        }
    }
}

/*
 * Defines the XML-serializable policy model: anti-exploit image settings, the threat-emulation
 * policy root, behavior-monitoring rules and extraction groups. RuleCondition normalizes its value
 * as it is assigned, and for path-based types compiles a case-insensitive regex from the
 * environment-expanded wildcard pattern. BMRule.Match checks every condition of one rule against a
 * file and the process touching it. BMPolicyInfo scans its rules in list order, takes the first
 * match, and may downgrade a Block action depending on the global operating mode and its own
 * BlockMode. The RuleValue setter reads RuleType, so RuleType must already be set when the value
 * arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using EPNetUtils.Helper.Log;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using EPNetUtils.Helper;
using EPNetUtils.Core;
using WeldeVel.ThreatEmulation.Infrastructure.File;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    #region TE Policy

    #region protection 

    /// <summary>
    /// One monitored executable under anti-exploit, keyed by its signer and path attributes, with
    /// the protections that apply to it.
    /// </summary>
    [XmlRoot(ElementName = "image")]
    public class Image
    {
        [XmlAttribute(AttributeName = "signer")]
        public string Signer { get; set; }
        [XmlAttribute(AttributeName = "path")]
        public string Path { get; set; }
        [XmlElement(ElementName = "ignoreDebugger")]
        public bool IgnoreDebugger { get; set; }
        /// <summary>
        /// Declared as a repeated element with no wrapper, so each protection child element becomes
        /// one list entry.
        /// </summary>
        [XmlElement(ElementName = "protection")]
        public List<Protection> Protection { get; set; }
        [XmlElement(ElementName = "delay")]
        public bool Delay { get; set; }
        [XmlElement(ElementName = "delayTimeout")]
        public string DelayTimeout { get; set; }
    }

    /// <summary>
    /// Anti-exploit section of the policy: global switches as attributes plus a list of per-image
    /// settings.
    /// </summary>
    [XmlRoot(ElementName = "antiExploit")]
    public class AntiExploit
    {
        [XmlElement(ElementName = "ignoreOperatingSystems")]
        public IgnoreOperatingSystems IgnoreOperatingSystems { get; set; }
        [XmlElement(ElementName = "image")]
        public List<Image> Image { get; set; }
        [XmlAttribute(AttributeName = "enabled")]
        public bool Enabled { get; set; }
        [XmlAttribute(AttributeName = "action")]
        public string Action { get; set; }
        [XmlAttribute(AttributeName = "kernelMode")]
        public bool KernelMode { get; set; }
        [XmlAttribute(AttributeName = "dump")]
        public bool Dump { get; set; }
        [XmlAttribute(AttributeName = "silent")]
        public bool Silent { get; set; }
        [XmlElement(ElementName = "onWithThirdParty")]
        public bool OnWithThirdParty { get; set; }
        /// <summary>
        /// A public field with an initializer, so a serialized object carries version 2 unless the
        /// incoming XML supplies another value.
        /// </summary>
        [XmlAttribute(AttributeName = "version")]
        public string Version = "2";
    }

    #endregion
    /// <summary>
    /// Root of the threat-emulation policy document; every child element is looked up in the same
    /// policy namespace.
    /// </summary>
    [XmlRoot(ElementName = "TEPolicy", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class TEPolicy : Setting
    {
        [XmlElement(ElementName = "UepmPolicyInfo", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public UepmPolicyInfo UepmPolicyInfo { get; set; }
        [XmlElement(ElementName = "enable_te", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public Nullable<bool> Enable_te { get; set; }
        [XmlElement(ElementName = "sa_mode", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public Nullable<SAModeEnum> SA_mode { get; set; }
        [XmlElement(ElementName = "EmulationEnvironment", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public EmulationEnvironment EmulationEnvironment { get; set; }
        [XmlElement(ElementName = "BrowserExtension", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public BrowserExtension BrowserExtension { get; set; }
        [XmlElement(ElementName = "FileMonitoring", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public FileMonitoring FileMonitoring { get; set; }
        [XmlElement(ElementName = "ExclusionLists", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public ExclusionLists ExclusionLists { get; set; }
        [XmlElement(ElementName = "antiExploit", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public AntiExploit AntiExploit { get; set; }
        [XmlAttribute(AttributeName = "xmlns")]
        public string Xmlns { get; set; }
    }
    #endregion
    #region BM policy
    /// <summary>
    /// One test within a behavior-monitoring rule: a rule type and the value to compare, plus a
    /// regex prepared for path types.
    /// </summary>
    [XmlRoot(ElementName = "RuleCondition", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class RuleCondition
    {
        private System.Text.RegularExpressions.Regex _PathRegex;
        private string _RuleValue;

        [XmlElement(ElementName = "RuleType", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public RuleTypeEnum RuleType { get; set; }
        [XmlElement(ElementName = "RuleValue", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public string RuleValue
        {
            get
            {
                return _RuleValue;
            }
            // Normalization depends on RuleType, so the RuleType element must come before
            // RuleValue in the XML (or be set first in code); otherwise the default type is used
            // and the regex is not built.
            set
            {
                //Generate _PathRegex 
                _RuleValue = value;
                // Hash values given with separators are stored without them, e.g. "AB-CD-EF"
                // becomes "ABCDEF", so they compare equal to undashed hashes.
                if(RuleType == RuleTypeEnum.ProcessMd5 && _RuleValue.Contains("-") == true)
                {
                    _RuleValue = _RuleValue.Replace("-", "");
                }
                else if(RuleType == RuleTypeEnum.Path || RuleType == RuleTypeEnum.ProcessPath)
                {
                    // Built once per assignment and reused for every Match call; Compiled trades a
                    // slower setup for faster repeated matching.
                    _PathRegex = new System.Text.RegularExpressions.Regex(PreparePathRegex(_RuleValue), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
                }
                else
                {
                    // Every other type clears the regex, so PathRegex is non-null only for Path
                    // and ProcessPath conditions.
                    _PathRegex = null;
                }
            }
        }

        public System.Text.RegularExpressions.Regex PathRegex
        {
            get
            {
                return _PathRegex;
            }
        }

        /// <summary>
        /// Apply environment variables for rawExclusion & transform the string to regex
        /// </summary>
        /// <param name="rawExclusion"></param>
        /// <returns></returns>
        private string PreparePathRegex(string rawExclusion)
        {
            // Environment variables are first expanded under an impersonated identity; if that
            // throws, expansion is repeated under the current identity, so per-user variables may
            // resolve differently on the fallback path.
            string path = null;
            try
            {
                using (EPNetUtils.Helper.ImpersonatorHelper.Impersonate())
                {
                    path = Environment.ExpandEnvironmentVariables(rawExclusion);
                }
            }
            catch
            {
                path = Environment.ExpandEnvironmentVariables(rawExclusion);
            }
            if (path == null)
                return path;

            // The expanded wildcard pattern is handed to StringUtilities.WildcardToRegex, and its
            // result is what the constructor in the setter compiles.
            path = StringUtilities.WildcardToRegex(path);

            return path;
        }
    }

    /// <summary>
    /// A behavior-monitoring rule: a list of conditions that must all hold, and the action to take
    /// when they do.
    /// </summary>
    [XmlRoot(ElementName = "BMRule", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class BMRule : Setting
    {
        [XmlElement(ElementName = "RuleConditions", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public List<RuleCondition> RuleConditions { get; set; }
        [XmlElement(ElementName = "RuleAction", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public RuleActionEnum RuleAction { get; set; }

        private System.Type _source = typeof(BMRule); //for logging        

        /// <summary>
        /// Starts with an empty condition list, which Match treats as never matching.
        /// </summary>
        public BMRule()
        {
            RuleConditions = new List<RuleCondition>();
        }

        /// <summary>
        /// Walks the conditions in order and returns false at the first one that fails, so a rule
        /// matches only when every condition passes. A rule with no conditions returns false. A
        /// RuleType with no case here is not checked and does not stop the match.
        /// </summary>
        internal bool Match(WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo fi, ProcessInformation accessingProcess)
        {
            if (RuleConditions == null || RuleConditions.Count == 0)
            {
                return false;
            }
            
            //all conditions must match for us to call this a match
            foreach (var cond in RuleConditions)
            {
                switch (cond.RuleType)
                {
                    case (RuleTypeEnum.DomainName):
                        // Hitting a DomainName condition throws, so policy evaluation stops unless
                        // the caller handles it.
                        throw new NotImplementedException("Domain type Rules not implemented");

                    case (RuleTypeEnum.FileMd5):
                        // Hashes and file types are compared ignoring case, so "abc123" matches
                        // "ABC123". A null file value fails the condition.
                        if (fi.Md5 != null && string.Compare(fi.Md5, cond.RuleValue, true) == 0)
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "BMRule: type: '{0}', value '{1}' match '{2}' => Action: {3}", cond.RuleType, cond.RuleValue, fi.Md5, RuleAction);
                        else
                            return false;
                        break;

                    case RuleTypeEnum.FileSha1:
                        if (fi.Sha1 != null && string.Compare(fi.Sha1, cond.RuleValue, true) == 0)
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "BMRule: type: '{0}', value '{1}' match '{2}' => Action: {3}", cond.RuleType, cond.RuleValue, fi.Sha1, RuleAction);
                        else
                            return false;
                        break;

                    case (RuleTypeEnum.Path):
                        // Uses the regex prepared when RuleValue was set; a missing regex or file
                        // path makes the condition fail.
                        if (fi.Path != null && cond.PathRegex != null && cond.PathRegex.IsMatch(fi.Path))
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "BMRule: type: '{0}', value '{1}' match '{2}' => Action: {3}", cond.RuleType, cond.RuleValue, fi.Path, RuleAction);
                        else
                            return false;
                        break;

                    case (RuleTypeEnum.FileType):
                        if (fi.StrongExt != null && string.Compare(fi.StrongExt, cond.RuleValue, true) == 0)
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "BMRule: type: '{0}', value '{1}' match '{2}' => Action: {3}", cond.RuleType, cond.RuleValue, fi.StrongExt, RuleAction);
                        else
                            return false;
                        break;

                    case RuleTypeEnum.ProcessMd5:
                        // Process conditions look at the file's creating process only when no
                        // accessing process is given. When an accessing process is given, only it
                        // is checked and the creating process is ignored.
                        if (accessingProcess == null && fi.CreatingProcess != null && fi.CreatingProcess.ProcessMd5 != null && string.Compare(fi.CreatingProcess.ProcessMd5, cond.RuleValue, true) == 0)
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "BMRule: type: '{0}', value '{1}' match '{2}' => Action: {3}", cond.RuleType, cond.RuleValue, fi.CreatingProcess.ProcessMd5, RuleAction);
                        else if (accessingProcess != null && accessingProcess.ProcessMd5 != null && string.Compare(accessingProcess.ProcessMd5, cond.RuleValue, true) == 0)
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "BMRule: type: '{0}', value '{1}' match '{2}' => Action: {3}", cond.RuleType, cond.RuleValue, accessingProcess.ProcessMd5, RuleAction);
                        else
                            return false;
                        break;

                    case RuleTypeEnum.ProcessOriginalFilename:
                        if (accessingProcess == null && fi.CreatingProcess != null && fi.CreatingProcess.ProcessOriginalName != null && string.Compare(fi.CreatingProcess.ProcessOriginalName, cond.RuleValue, true) == 0)
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "BMRule: type: '{0}', value '{1}' match '{2}' => Action: {3}", cond.RuleType, cond.RuleValue, fi.CreatingProcess.ProcessOriginalName, RuleAction);
                        else if (accessingProcess != null && accessingProcess.ProcessOriginalName != null && string.Compare(accessingProcess.ProcessOriginalName, cond.RuleValue, true) == 0)
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "BMRule: type: '{0}', value '{1}' match '{2}' => Action: {3}", cond.RuleType, cond.RuleValue, accessingProcess.ProcessOriginalName, RuleAction);
                        else
                            return false;
                        break;

                    case RuleTypeEnum.ProcessPath:
                        // Same creating-versus-accessing choice as the other process conditions,
                        // but the path is tested with the prepared regex instead of a string
                        // comparison.
                        if (accessingProcess == null && fi.CreatingProcess != null && fi.CreatingProcess.ProcessPath != null && cond.PathRegex != null && cond.PathRegex.IsMatch(fi.CreatingProcess.ProcessPath))
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "BMRule: type: '{0}', value '{1}' match '{2}' => Action: {3}", cond.RuleType, cond.RuleValue, fi.CreatingProcess.ProcessPath, RuleAction);
                        else if (accessingProcess != null && accessingProcess.ProcessPath != null && cond.PathRegex != null && cond.PathRegex.IsMatch(accessingProcess.ProcessPath))
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "BMRule: type: '{0}', value '{1}' match '{2}' => Action: {3}", cond.RuleType, cond.RuleValue, accessingProcess.ProcessPath, RuleAction);
                        else
                            return false;
                        break;

                    case RuleTypeEnum.ProcessSigner:
                        if (accessingProcess == null && fi.CreatingProcess != null && fi.CreatingProcess.ProcessSignerName != null && string.Compare(fi.CreatingProcess.ProcessSignerName, cond.RuleValue, true) == 0)
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "BMRule: type: '{0}', value '{1}' match '{2}' => Action: {3}", cond.RuleType, cond.RuleValue, fi.CreatingProcess.ProcessSignerName, RuleAction);
                        else if (accessingProcess != null && accessingProcess.ProcessSignerName != null && string.Compare(accessingProcess.ProcessSignerName, cond.RuleValue, true) == 0)
                            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "BMRule: type: '{0}', value '{1}' match '{2}' => Action: {3}", cond.RuleType, cond.RuleValue, accessingProcess.ProcessSignerName, RuleAction);
                        else
                            return false;
                        break;
                }
            }
            return true;
        }

    }

    

    /// <summary>
    /// Behavior-monitoring section of the policy: the block mode, the unblock permission and the
    /// ordered rule list.
    /// </summary>
    [XmlRoot(ElementName = "BMPolicyInfo", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class BMPolicyInfo
    {
        /// <summary>
        /// Defaults apply when elements are missing: block mode Off, no user unblocking and no
        /// rules. With these defaults every lookup returns Default.
        /// </summary>
        public BMPolicyInfo()
        {
            BlockMode = OperatingModeEnum.Off;
            AllowUserUnblockFiles = false;
            BMRules = new List<BMRule>();
        }
        [XmlElement(ElementName = "BlockMode", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public OperatingModeEnum BlockMode { get; set; }
        [XmlElement(ElementName = "AllowUserUnblockFiles", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public bool AllowUserUnblockFiles { get; set; }
        [XmlElement(ElementName = "BMRules", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public List<BMRule> BMRules { get; set; }
        private System.Type _source = typeof(BMPolicyInfo); //for logging        

        /// <summary>
        /// Produces a tab-indented dump, e.g. "BMRules:\n\tRuleConditions:\n\t\tRuleType =
        /// FileMd5\n\t\tRuleValue = ...\n\tRuleAction = Block\n". It calls ToString on each
        /// RuleValue, so it expects conditions that pass ValidateAndThrow.
        /// </summary>
        public override string ToString()
        {
            var ret = "";
            ret = ret + "BlockMode = " + BlockMode.ToString() + "\n";
            ret = ret + "AllowUserUnblockFiles = " + AllowUserUnblockFiles.ToString() + "\n";
            ret = ret + "BMRules:\n";
            foreach (var rule in BMRules)
            {
                ret = ret + "\tRuleConditions:\n";
                foreach (var cond in rule.RuleConditions)
                {
                    ret = ret + "\t\tRuleType = " + cond.RuleType.ToString() + "\n";
                    ret = ret + "\t\tRuleValue = " + cond.RuleValue.ToString() + "\n"; 
                }
                ret = ret + "\tRuleAction = " + rule.RuleAction.ToString() + "\n";
            }
            return ret; ;
        }

        /// <summary>
        /// Rule order matters: the first rule whose Match succeeds decides the result and is
        /// returned through matchingRule. If none match, matchingRule is null and Default is
        /// returned.
        /// </summary>
        public RuleActionEnum GetPolicyActionForFileInfo(WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo fi, ProcessInformation accessingProcess, out BMRule matchingRule)
        {
            foreach (var rule in BMRules)
                if (rule.Match(fi, accessingProcess))
                {
                    matchingRule = rule;
                    // avoid block - while in detect mode
                    if (SettingsProvider.Instance.GetCpepmonOperatingMode() != OperatingModeEnum.Block && rule.RuleAction == RuleActionEnum.Block)
                    {
                        CallbackLogManager.Instance.WriteLog(_source, LogLevel.Warn, "!!! GetPolicyActionForFileInfo: Avoid Blocking Action in {0} mode", SettingsProvider.Instance.BMPolicy.BlockMode);
                        return RuleActionEnum.Detect;
                    }
                    //in case we detected a block in a non-block mode
                    if (rule.RuleAction == RuleActionEnum.Block && BlockMode != OperatingModeEnum.Block)
                        return RuleActionEnum.Default;

                    return rule.RuleAction; // first match wins
                }
            matchingRule = null;
            return RuleActionEnum.Default;
        }

        /// <summary>
        /// Convenience overload for callers that need only the action; the matched rule is
        /// discarded.
        /// </summary>
        public RuleActionEnum GetPolicyActionForFileInfo(WeldeVel.ThreatEmulation.Infrastructure.File.FileInfo fi, ProcessInformation accessingProcess)
        {
            BMRule dummy = null;
            return GetPolicyActionForFileInfo(fi, accessingProcess, out dummy);
        }
        
        /// <summary>
        /// Checks only that every condition has a value; the first null RuleValue found throws,
        /// naming its RuleType. Types, actions and regex patterns are not checked here.
        /// </summary>
        public void ValidateAndThrow()
        {
            foreach (var rule in BMRules)
            {
                foreach (var cond in rule.RuleConditions)
                {
                    if (cond.RuleValue == null)
                        throw new Exception("Invalid Policy: RuleValue == null, RuleType:" + cond.RuleType.ToString());
                }
            }
        }
    }
    #endregion

    /// <summary>
    /// Marker attribute with no data or behavior of its own; its meaning comes from whatever code
    /// inspects it.
    /// </summary>
    public class EnvironmentVariablesAttribute : Attribute
    {
        public EnvironmentVariablesAttribute() { }
    }

    #region EmulationEnvironment

    /// <summary>
    /// A named extraction group with an on/off switch. Both attributes are qualified with the
    /// policy namespace, so unqualified attributes in the XML are not read into them.
    /// </summary>
    [XmlRoot(ElementName = "ExtractionGroup", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class ExtractionGroup : Setting
    {
        [XmlAttribute(AttributeName = "name", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public string Name { get; set; }
        [XmlAttribute(AttributeName = "enabled", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// Container for extraction groups; each repeated ExtractionGroup element becomes one list
    /// entry, with no wrapper element.
    /// </summary>
    [XmlRoot(ElementName = "ContextGroup", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class ContextGroup : Setting
    {
        [XmlElement(ElementName = "ExtractionGroup", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public List<ExtractionGroup> ExtractionGroup { get; set; }
    }
    #endregion
}

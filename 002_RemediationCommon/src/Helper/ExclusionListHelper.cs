using System;
using System.Collections.Generic;
using System.Linq;
using EPNetUtils.Helper;

namespace RemediationCommon.Helper
{
    /// <summary>
    /// The kinds of exclusion entry, as the policy's entry list types name them.
    /// </summary>
    public enum ExclusionType
    {
        File,
        Folder,
        SHA1,
        MD5,
        Certificate,
        FileExtension,
        Setting
    }

    public class Exclusion
    {
        public ExclusionType Type { get; set; }
        public string Pattern { get; set; }
    }

    /// <summary>
    /// The exclusion list in force: the built-in default's entries, plus the server policy's, or
    /// the server policy's alone when it overrides the predefined list.
    /// </summary>
    public class ExclusionListHelper
    {
        public static ExclusionListHelper Instance { get; } = new ExclusionListHelper();

        internal List<Exclusion> _exclusions = new List<Exclusion>();
        private List<Exclusion> _defaultExclusions = new List<Exclusion>();

        private ExclusionListHelper()
        {
        }

        /// <summary>
        /// Takes the exclusions of a RemediationPolicy element; isDefault marks the built-in one.
        /// </summary>
        public void UpdateExclusionList(string policyXml, bool isDefault)
        {
            EFRPolicyRemediationPolicy policy = XMLHelper.XMLDeserializeObject<EFRPolicyRemediationPolicy>(policyXml);
            List<Exclusion> entries = (policy.ExclusionList ?? new EFRPolicyRemediationPolicyEntry[0])
                .Where(e => !string.IsNullOrWhiteSpace(e.Value))
                .Select(e => new Exclusion { Type = (ExclusionType)Enum.Parse(typeof(ExclusionType), e.ListType.ToString()), Pattern = e.Value.Trim() })
                .ToList();

            if (isDefault)
            {
                _defaultExclusions = entries;
                _exclusions = entries;
            }
            else if (policy.ExclusionPolicy != null && policy.ExclusionPolicy.OverridePredefineExclusionList)
            {
                _exclusions = entries;
            }
            else
            {
                _exclusions = _defaultExclusions.Concat(entries).ToList();
            }
        }
    }
}

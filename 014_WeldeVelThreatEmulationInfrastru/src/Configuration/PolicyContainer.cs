/*
 * Wraps one policy XML string with its activation code and type, parsing the XML once at
 * construction into a policy info header chosen by that type. Equality compares the activation
 * code, the type and the raw XML text, while ToString reports the version and name from the parsed
 * header.
 */
using System;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;
using EPNetDAF;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    public class PolicyContainer
    {
        /// <summary>
        /// ctor
        /// </summary>
        public PolicyContainer(string xml, ePAC pac, ePolicyType type)
        {
            PolicyXml = xml;
            // Each supported type deserializes into its own root class, but only its
            // UepmPolicyInfo part is kept; the full text stays in PolicyXml.
            switch (type)
            {
                case (ePolicyType.TE_POLICY):
                    PolicyInfo = xml.DeserializeXmlFromString<TEPolicy>().UepmPolicyInfo;
                    break;
                case (ePolicyType.EFR_POLICY):
                    PolicyInfo = xml.DeserializeXmlFromString<EFRPolicy>().UepmPolicyInfo;
                    break;
                case (ePolicyType.CLIENT_SETTINGS):
                    PolicyInfo = xml.DeserializeXmlFromString<CPSettings>().UepmPolicyInfo;
                    break;
                // Any other type throws here, before the activation code and type are assigned.
                default:
                    throw new InvalidOperationException("Unsupported policy.");
            }
            PolicyActivationCode = pac;
            PolicyType = type;
        }

        /// <summary>
        /// Policy config info.
        /// </summary>
        public UepmPolicyInfo PolicyInfo {get;set;}

        /// <summary>
        /// full policy xml.
        /// </summary>
        public string PolicyXml {get;set;}

        /// <summary>
        /// ePac.
        /// </summary>
        public ePAC PolicyActivationCode {get;set;}

        /// <summary>
        /// Type of policy.
        /// </summary>
        public ePolicyType PolicyType { get; set; }

        public override string ToString()
        {
            // Reads the version and name from the parsed header, so PolicyInfo must not be null
            // here.
            return $"PAC: {PolicyActivationCode}, Ver: {PolicyInfo.PolicyVersion}, Name: {PolicyInfo.PolicyName}";
        }

        public override bool Equals(object obj)
        {
            // A null argument, or any object that is not a PolicyContainer, compares as unequal.
            if (!(obj is PolicyContainer)) return false;

            var policyItem = obj as PolicyContainer;
            // The XML is compared as an exact string, so two documents that differ only in
            // whitespace are unequal.
            return policyItem.PolicyActivationCode == this.PolicyActivationCode
                && policyItem.PolicyType == this.PolicyType 
                && policyItem.PolicyXml == this.PolicyXml;
        }

        public override int GetHashCode()
        {
            // Mixes each field into the running value by multiplying and adding; in the default
            // unchecked context, overflow wraps around instead of throwing.
            var hashCode = -1508828540;
            hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<UepmPolicyInfo>.Default.GetHashCode(PolicyInfo);
            hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(PolicyXml);
            hashCode = hashCode * -1521134295 + PolicyActivationCode.GetHashCode();
            hashCode = hashCode * -1521134295 + PolicyType.GetHashCode();
            return hashCode;
        }
    }
}

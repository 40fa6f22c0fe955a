/*
 * Maps two XML policy description formats, both in the same policy namespace, onto classes for
 * XmlSerializer. Setting collects attributes and elements that match no property, so
 * UepmPolicyInfo carries unknown content through a read and write. Policy_info doesn't derive from
 * Setting, so its unmapped content isn't kept.
 */
using System.Xml.Serialization;
using System.Xml;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
       /// <summary>
       /// XmlSerializer puts attributes and elements that fit no named member of a derived class
       /// into these arrays.
       /// </summary>
       public class Setting
    {
        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttributes;

        [XmlAnyElement]
        public XmlElement[] AnyElements;
    }

    [XmlRoot(ElementName = "UepmPolicyInfo", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class UepmPolicyInfo : Setting
    {
        [XmlAttribute(AttributeName = "policyName")]
        public string PolicyName { get; set; }

        [XmlAttribute(AttributeName = "policyDescription")]
        public string PolicyDescription { get; set; }

        [XmlAttribute(AttributeName = "enforcementType")]
        public string EnforcementType { get; set; }

        [XmlAttribute(AttributeName = "securityLevel")]
        public string SecurityLevel { get; set; }

        /// <summary>
        /// Read as an integer, so a non-numeric policyVersion attribute makes deserialization fail.
        /// </summary>
        [XmlAttribute(AttributeName = "policyVersion")]
        public int PolicyVersion { get; set; }

        [XmlAttribute(AttributeName = "installedOn")]
        public string InstalledOn { get; set; }
    }

    /// <summary>
    /// Every attribute here is a string, so dates and flag values are kept exactly as written,
    /// without parsing.
    /// </summary>
    [XmlRoot(ElementName = "policy_info", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class Policy_info
    {
        [XmlAttribute(AttributeName = "policyId")]
        public string PolicyId { get; set; }

        [XmlAttribute(AttributeName = "author")]
        public string Author { get; set; }

        [XmlAttribute(AttributeName = "domainId")]
        public string DomainId { get; set; }

        [XmlAttribute(AttributeName = "description")]
        public string Description { get; set; }

        [XmlAttribute(AttributeName = "policyName")]
        public string PolicyName { get; set; }

        [XmlAttribute(AttributeName = "policyModificationDate")]
        public string PolicyModificationDate { get; set; }

        [XmlAttribute(AttributeName = "alertFlags")]
        public string AlertFlags { get; set; }

        [XmlAttribute(AttributeName = "logFlags")]
        public string LogFlags { get; set; }
    }
}

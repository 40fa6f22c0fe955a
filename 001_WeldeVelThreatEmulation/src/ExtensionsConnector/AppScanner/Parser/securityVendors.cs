/*
 * Maps the securityvendors section of the ignore list: SecurityVendors holds repeated
 * securityvendor entries, each naming a vendor and its publisher, with a minimum version, a
 * protections string and an Apps list. It has the same shape as Addin plus the publisher field,
 * and its constructors likewise give every member a non-null default.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.ExtensionsConnector.AppScanner.Parser
{
    [XmlRoot(ElementName = "securityvendor")]
    public class Securityvendor
    {
        private string name;
        private string publisher;
        private double sba_versionMin;
        private string ignoredProtections;
        private Apps apps;

        [XmlElement(ElementName = "name")]
        public string Name { get => name; set => name = value; }

        [XmlElement(ElementName = "publisher")]
        public string Publisher { get => publisher; set => publisher = value; }

        /// <summary>
        /// Being a double, this element must hold a plain number for deserialization to succeed;
        /// when the element is absent the constructor's 0.0 remains.
        /// </summary>
        [XmlElement(ElementName = "sbaVersionMin")]
        public double sbaVersionMin { get => sba_versionMin; set => sba_versionMin = value; }

        [XmlElement(ElementName = "ignoredProtections")]
        public string IgnoredProtections { get => ignoredProtections; set => ignoredProtections = value; }

        [XmlElement(ElementName = "apps")]
        public Apps Apps { get => apps; set => apps = value; }

        public Securityvendor()
        {
            Name = string.Empty;
            Publisher = string.Empty;
            sbaVersionMin = 0.0;
            IgnoredProtections = string.Empty;
            this.Apps = new Apps();
        }
    }

    [XmlRoot(ElementName = "securityvendors")]
    public class SecurityVendors
    {
        private List<Securityvendor> securityvendor;

        /// <summary>
        /// Each vendor is a direct securityvendor child of securityvendors, with no extra wrapper
        /// element.
        /// </summary>
        [XmlElement(ElementName = "securityvendor")]
        public List<Securityvendor> Securityvendor { get => securityvendor; set => securityvendor = value; }

        public SecurityVendors()
        {
            this.Securityvendor = new List<Securityvendor>();
        }
    }
}

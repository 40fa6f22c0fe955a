/*
 * Root of the third-party ignore list XML: one addins and one securityvendors section. The
 * constructor fills both with empty collections, so entries can be added at once without null
 * checks.
 */
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.ExtensionsConnector.AppScanner.Parser
{
    [XmlRoot(ElementName = "thirdPartyignoreList")]
    public class ThirdPartyIgnoreList
    {
        private AddIns addIns;
        private SecurityVendors securityVendors;

        [XmlElement(ElementName = "addins")]
        public AddIns AddIns { get => addIns; set => addIns = value; }

        [XmlElement(ElementName = "securityvendors")]
        public SecurityVendors SecurityVendors { get => securityVendors; set => securityVendors = value; }

        public ThirdPartyIgnoreList()
        {
            this.AddIns = new AddIns();
            this.SecurityVendors = new SecurityVendors();
        }
    }
}

/*
 * Maps the addins section of the ignore list: AddIns holds Addin entries, each with a name, a
 * protections string, a minimum version number and its own Apps list. The constructors set
 * non-null defaults, so a new object serializes empty strings as empty elements instead of
 * omitting them.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.ExtensionsConnector.AppScanner.Parser
{
    [XmlRoot(ElementName = "addin")]
    public class Addin
    {
        private string name;
        private string ignoredProtections;
        private double sba_versionMin;
        private Apps apps;

        [XmlElement(ElementName = "name")]
        public string Name { get => name; set => name = value; }

        [XmlElement(ElementName = "ignoredProtections")]
        public string IgnoredProtections { get => ignoredProtections; set => ignoredProtections = value; }

        [XmlElement(ElementName = "sbaVersionMin")]
        public double sbaVersionMin { get => sba_versionMin; set => sba_versionMin = value; }

        [XmlElement(ElementName = "apps")]
        public Apps Apps { get => apps; set => apps = value; }

        public Addin()
        {
            Name = string.Empty;
            IgnoredProtections = string.Empty;
            sbaVersionMin = 0.0;
            this.Apps = new Apps();
        }
    }

    [XmlRoot(ElementName = "addins")]
    public class AddIns
    {
        private List<Addin> addin;

        /// <summary>
        /// XmlElement on the list makes each entry a direct repeated addin child, with no wrapping
        /// element.
        /// </summary>
        [XmlElement(ElementName = "addin")]
        public List<Addin> Addin { get => addin; set => addin = value; }

        public AddIns()
        {
            this.Addin = new List<Addin>();
        }
    }

}

/*
 * Maps one app element of the ignore list, carrying only its name, which starts empty rather than
 * null.
 */
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.ExtensionsConnector.AppScanner.Parser
{
    [XmlRoot(ElementName = "app")]
    public class App
    {
        private string name;
        [XmlElement(ElementName = "name")]
        public string Name { get => name; set => name = value; }

        public App()
        {
            Name = string.Empty;
        }
    }
}

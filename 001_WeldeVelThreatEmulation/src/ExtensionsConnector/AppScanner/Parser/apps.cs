/*
 * Maps an apps element: repeated app children plus a disableAll attribute, both given defaults by
 * the constructor.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.ExtensionsConnector.AppScanner.Parser
{
    [XmlRoot(ElementName = "apps")]

    public class Apps
    {
        private List<App> app;
        private bool disableAll;

        [XmlElement(ElementName = "app")]
        public List<App> App { get => app; set => app = value; }

        /// <summary>
        /// Written as an attribute on apps with the value true or false.
        /// </summary>
        [XmlAttribute(AttributeName = "disableAll")]
        public bool DisableAll { get => disableAll; set => disableAll = value; }

        public Apps()
        {
            App = new List<App>();
            DisableAll = false;
        }
    }
}

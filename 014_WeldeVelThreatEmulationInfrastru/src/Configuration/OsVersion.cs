/*
 * Carries major and minor versions as attribute strings, not parsed integers, so values such as 10
 * and 010 stay distinct.
 */
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    [XmlRoot(ElementName = "osVersion")]
    public class OsVersion
    {

        [XmlAttribute(AttributeName = "major")]
        public string Major { get; set; }

        [XmlAttribute(AttributeName = "minor")]
        public string Minor { get; set; }
    }
}

/*
 * Names a module path read from the path attribute of a skipModule element.
 */
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    [XmlRoot(ElementName = "skipModule")]
    public class SkipModule
    {

        [XmlAttribute(AttributeName = "path")]
        public string Path { get; set; }
    }
}

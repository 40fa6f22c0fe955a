/*
 * Holds an md5 and offset pair from a signature element's attributes. Both values are kept as
 * unparsed strings.
 */
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    [XmlRoot(ElementName = "signature")]
    public class Signatur
    {

        [XmlAttribute(AttributeName = "md5")]
        public string Md5 { get; set; }

        [XmlAttribute(AttributeName = "offset")]
        public string Offset { get; set; }
    }
}

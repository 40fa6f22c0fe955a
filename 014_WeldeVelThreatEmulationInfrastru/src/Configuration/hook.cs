/*
 * Describes one hook through its name, path, interceptor and enabled attributes, plus any number
 * of signature children mapped to Signatur objects.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    [XmlRoot(ElementName = "hook")]
    public class Hook
    {

        [XmlElement(ElementName = "signature")]
        public List<Signatur> Signatures { get; set; }

        /// <summary>
        /// Enabled is a string here, unlike the bool on Protection. The attribute text is kept as
        /// written, and a missing attribute leaves it null.
        /// </summary>
        [XmlAttribute(AttributeName = "enabled")]
        public string Enabled { get; set; }

        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "path")]
        public string Path { get; set; }

        [XmlAttribute(AttributeName = "interceptor")]
        public string Interceptor { get; set; }
    }
}

/*
 * Groups protection types into low, medium and high elements. All three levels are created in the
 * constructor, so a missing level reads as an empty list.
 */
using System.Xml.Serialization;

namespace NGAV.Core.Configuration.Parser
{
    [XmlRoot(ElementName = "protectionTypesByConfidence")]
    public class ProtectionTypesByConfidence
    {
        [XmlElement(ElementName = "low")]
        public Low Low { get; set; }

        [XmlElement(ElementName = "medium")]
        public Medium Medium { get; set; }

        [XmlElement(ElementName = "high")]
        public High High { get; set; }

        public ProtectionTypesByConfidence()
        {
            Low = new Low();
            Medium = new Medium();
            High = new High();
        }
    }
}

/*
 * Protection types for the high level, read from <protectionTypes> with <protectionType> items;
 * the list starts empty, never null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NGAV.Core.Configuration.Parser
{
    [XmlRoot(ElementName = "high")]
    public class High
    {
        [XmlArray(ElementName = "protectionTypes")]
        [XmlArrayItem("protectionType")]
        public List<ProtectionType> ProtectionTypes { get; set; }

        public High()
        {
            ProtectionTypes = new List<ProtectionType>();
        }
    }
}

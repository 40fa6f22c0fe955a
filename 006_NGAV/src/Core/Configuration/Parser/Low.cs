/*
 * Protection types for the low level, from <protectionTypes>/<protectionType>; the constructor's
 * empty list stands when the element is absent.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NGAV.Core.Configuration.Parser
{
    [XmlRoot(ElementName = "low")]
    public class Low
    {
        [XmlArray(ElementName = "protectionTypes")]
        [XmlArrayItem("protectionType")]
        public List<ProtectionType> ProtectionTypes { get; set; }

        public Low()
        {
            ProtectionTypes = new List<ProtectionType>();
        }
    }
}

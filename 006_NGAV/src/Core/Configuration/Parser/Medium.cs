/*
 * Protection types for the medium level, from <protectionTypes>/<protectionType>; the list is
 * created empty, so callers never see null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NGAV.Core.Configuration.Parser
{
    [XmlRoot(ElementName = "medium")]
    public class Medium
    {
        [XmlArray(ElementName = "protectionTypes")]
        [XmlArrayItem("protectionType")]
        public List<ProtectionType> ProtectionTypes { get; set; }

        public Medium()
        {
            ProtectionTypes = new List<ProtectionType>();
        }
    }
}

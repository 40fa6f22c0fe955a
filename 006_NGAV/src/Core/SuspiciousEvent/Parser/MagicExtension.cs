/*
 * XML-bound extension lists, one under <executableExt> and one under <officeExt>, each item an
 * <ext> element; SuspiciousEvents looks up extensions without their leading dot, case-sensitively.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NGAV.Core.SuspiciousEvent.Parser
{
    [XmlRoot(ElementName = "magicType")]
    public class MagicExtension
    {
        [XmlArray("executableExt")]
        [XmlArrayItem("ext")]
        public List<string> ExecutableExts { get; set; }
        [XmlArray("officeExt")]
        [XmlArrayItem("ext")]
        public List<string> OfficeExts { get; set; }

        public MagicExtension()
        {
            ExecutableExts = new List<string>();
            OfficeExts = new List<string>();
        }
    }
}

/*
 * XML-bound model of the camouflage list: Camouflage holds one Process for each <process> element,
 * and each Process keeps a name and its LevenshteinDistanceLessThen attribute as text.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NGAV.Core.SuspiciousEvent.Parser
{
    [XmlRoot(ElementName = "process")]
    public class Process
    {
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }
        [XmlAttribute(AttributeName = "LevenshteinDistanceLessThen")]
        public string LevenshteinDistanceLessThen { get; set; }
        public Process()
        {
            Name = string.Empty;
            // This empty default remains when the attribute is absent, and SuspiciousEvents
            // converts the text with Convert.ToInt32, which rejects it.
            LevenshteinDistanceLessThen = string.Empty;
        }
    }
    [XmlRoot(ElementName = "camouflage")]
    public class Camouflage
    {
        [XmlElement(ElementName = "process")]
        public List<Process> Process { get; set; }

        public Camouflage()
        {
            Process = new List<Process>();
        }
    }
}

/*
 * XmlSerializer mapping for an AutomationEnvironmentSettings document with three path elements; an
 * element missing from the XML leaves its property null.
 */
using System.Xml.Serialization;

namespace NGAV.Tool.AutomationEnvironment
{
    [XmlRoot(ElementName = "AutomationEnvironmentSettings")]
    public class OptimusAutomationSettings
    {
        [XmlElement(ElementName = "IndicatorsPath")]
        public string IndicatorsPath { get; set; }
        [XmlElement(ElementName = "RulesPath")]
        public string RulesPath { get; set; }
        [XmlElement(ElementName = "YaraPath")]
        public string YaraPath { get; set; }
    }
}

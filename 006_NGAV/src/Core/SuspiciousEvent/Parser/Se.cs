/*
 * Root of the suspicious-event XML config, grouping the camouflage list, the PowerShell thresholds
 * and the magic-type extension lists; the constructor fills all three, so a config read without
 * some elements has no null sections.
 */
using System.Xml.Serialization;
namespace NGAV.Core.SuspiciousEvent.Parser
{
    [XmlRoot(ElementName = "se")]
    public class Se
    {
        [XmlElement(ElementName = "camouflage")]
        public Camouflage Camouflage { get; set; }
        [XmlElement(ElementName = "powershellArgsThresholds")]
        public PowershellArgsThresholds PowershellArgsThresholds { get; set; }
        [XmlElement(ElementName = "magicType")]
        public MagicExtension MagicExtension { get; set; }

        public Se()
        {
            Camouflage = new Camouflage();
            PowershellArgsThresholds = new PowershellArgsThresholds();
            MagicExtension = new MagicExtension();
        }
    }
}

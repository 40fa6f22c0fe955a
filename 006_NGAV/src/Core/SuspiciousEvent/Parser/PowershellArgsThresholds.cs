/*
 * XML-bound thresholds for the PowerShell argument checks: each of five child elements carries a
 * count, and mixedCase also carries a percent. Every constructor sets zero, and
 * PowershellArgsThresholds builds all five children, so a missing element reads as zero rather
 * than null; in SuspiciousEvents a zero count keeps the matching check switched off.
 */
using System.Xml.Serialization;
namespace NGAV.Core.SuspiciousEvent.Parser
{
    [XmlRoot(ElementName = "stringObf")]
    public class StringObf
    {
        [XmlAttribute(AttributeName = "count")]
        public int Count { get; set; }
        public StringObf(){
            Count = 0;
        }
    }
    [XmlRoot(ElementName = "variable")]
    public class Variable
    {
        [XmlAttribute(AttributeName = "count")]
        public int Count { get; set; }
        public Variable()
        {
            Count = 0;
        }
    }
    [XmlRoot(ElementName = "specialChars")]
    public class SpecialChars
    {
        [XmlAttribute(AttributeName = "count")]
        public int Count { get; set; }
        public SpecialChars()
        {
            Count = 0;
        }
    }
    [XmlRoot(ElementName = "mixedCase")]
    public class MixedCase
    {
        /// <summary>
        /// Number of argument words whose capital-letter ratio must exceed Percent.
        /// </summary>
        [XmlAttribute(AttributeName = "count")]
        public int Count { get; set; }
        /// <summary>
        /// Compared against a capital-letter ratio that lies between 0 and 1, so a value of 1 or
        /// more never counts a word.
        /// </summary>
        [XmlAttribute(AttributeName = "percent")]
        public double Percent { get; set; }
        public MixedCase()
        {
            Count = 0;
            Percent = 0;
        }
    }
    [XmlRoot(ElementName = "whiteSpaces")]
    public class WhiteSpaces
    {
        /// <summary>
        /// Length of the whitespace run; SuspiciousEvents builds a regex matching this many
        /// consecutive whitespace characters, so any longer run also matches.
        /// </summary>
        [XmlAttribute(AttributeName = "count")]
        public int Count { get; set; }
        public WhiteSpaces()
        {
            Count = 0;
        }
    }
    [XmlRoot(ElementName = "powershellArgsThresholds")]
    public class PowershellArgsThresholds
    {
        [XmlElement(ElementName = "stringObf")]
        public StringObf StringObf { get; set; }
        [XmlElement(ElementName = "specialChars")]
        public SpecialChars SpecialChars { get; set; }
        [XmlElement(ElementName = "mixedCase")]
        public MixedCase MixedCase { get; set; }
        [XmlElement(ElementName = "variable")]
        public Variable Variable { get; set; }
        [XmlElement(ElementName = "whiteSpaces")]
        public WhiteSpaces WhiteSpaces { get; set; }
        public PowershellArgsThresholds()
        {
            StringObf = new StringObf();
            SpecialChars = new SpecialChars();
            MixedCase = new MixedCase();
            Variable = new Variable();
            WhiteSpaces = new WhiteSpaces();
        }
    }
}

using System.Linq;
using System.Xml.Serialization;
using EPNetUtils.Helper;
using WeldeVel.ThreatEmulation.Infrastructure.Misc;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    public enum SAModeEnum
    {
        Off,
        Detect,
        Prevent,
        SAModeOff = Off
    }

    /// <summary>
    /// The least confidence of the static analysis at which a file is detected.
    /// </summary>
    public enum SAConfidenceEnum
    {
        None,
        Low,
        Medium,
        High,
        Unset
    }

    /// <summary>
    /// Static-analysis policy (StaticAnalysisPolicy.xml).
    /// </summary>
    [XmlRoot(ElementName = "StaticAnalysisPolicy", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class SAPolicy : Setting
    {
        [XmlElement(ElementName = "Monitoring")]
        public SAModeEnum Monitoring { get; set; }

        /// <summary>
        /// Seconds one file may take.
        /// </summary>
        [XmlElement(ElementName = "TimeOut")]
        public int TimeOut { get; set; }

        [XmlElement(ElementName = "FileExtensions")]
        public FileExtensions FileExtensions { get; set; }

        [XmlElement(ElementName = "DetectionByConfidence")]
        public SAConfidenceEnum DetectionByConfidence { get; set; }

        [XmlElement(ElementName = "TelemetryEnabled")]
        public bool TelemetryEnabled { get; set; }

        public bool ShouldDetectByPolicy(SAConfidenceEnum confidence)
        {
            return DetectionByConfidence != SAConfidenceEnum.None && DetectionByConfidence != SAConfidenceEnum.Unset
                && confidence != SAConfidenceEnum.Unset && confidence >= DetectionByConfidence;
        }

        public SAPolicy Clone()
        {
            return XMLHelper.XMLSerialize(this, false).DeserializeXmlFromString<SAPolicy>();
        }

        public override string ToString()
        {
            var extensions = FileExtensions == null || FileExtensions.FileExtensionElement == null ? "" :
                string.Join(",", FileExtensions.FileExtensionElement.Select(e => e.Ext));
            return string.Format("Monitoring: {0}, TimeOut: {1}, DetectionByConfidence: {2}, TelemetryEnabled: {3}, Extensions: {4}",
                Monitoring, TimeOut, DetectionByConfidence, TelemetryEnabled, extensions);
        }
    }
}

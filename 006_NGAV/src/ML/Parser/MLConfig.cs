/*
 * XmlSerializer mappings for the ML configuration: an mlConfig root with signature elements, each
 * carrying a category attribute, a threshold element and a features list, plus a
 * rootableWindowsProcesses list of process names.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NGAV.ML.Parser
{
    [XmlRoot(ElementName = "signature")]
    public class Signature
    {
        [XmlElement(ElementName = "threshold")]
        public double Threshold { get; set; }

        [XmlAttribute(AttributeName = "category")]
        public string Category { get; set; }

        [XmlArray(ElementName = "features")]
        [XmlArrayItem(ElementName = "feature")]
        public List<string> Features { get; set; }

        private List<string> _features;

        public Signature()
        {
            Threshold = 0.0;
            Category = string.Empty;
            _features = new List<string>();
        }
    }

    [XmlRoot(ElementName = "mlConfig")]
    public class MLConfig
    {
        /// <summary>
        /// There is no wrapper element; each signature element sits directly under mlConfig.
        /// </summary>
        [XmlElement(ElementName = "signature")]
        public List<Signature> SignaturesList { get; set; }

        [XmlArray(ElementName = "rootableWindowsProcesses")]
        [XmlArrayItem(ElementName = "process")]
        public HashSet<string> RootableWindowsProcesses { get; set; }

        public MLConfig()
        {
            SignaturesList = new List<Signature>();
            RootableWindowsProcesses = new HashSet<string>();
        }

        public void SetFeaturesToLower()
        {
            // Replaces each signature's feature list with a lowercased copy, so "FileWrite"
            // becomes "filewrite"; ToLower uses the current culture.
            SignaturesList.ForEach(Signature => Signature.Features = Signature.Features.ConvertAll(feature => feature.ToLower()));
        }
    }
}

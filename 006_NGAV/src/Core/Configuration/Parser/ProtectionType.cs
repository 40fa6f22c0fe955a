/*
 * Describes, for XML deserialization, a named protection type with an inclusive confidence range.
 * Policy reads lists of these to turn a rule's protection type and confidence into a detection
 * confidence.
 */
using System.Xml.Serialization;

namespace NGAV.Core.Configuration.Parser
{
    [XmlRoot(ElementName = "confidence")]
    public class Confidence
    {
        [XmlAttribute(AttributeName = "lowerBound")]
        public double LowerBound { get; set; }
        
        [XmlAttribute(AttributeName = "upperBound")]
        public double UpperBound { get; set; }

        public Confidence()
        {
            LowerBound = 0;
            UpperBound = 0;
        }
    }

    [XmlRoot(ElementName = "protectionType")]
    public class ProtectionType
    {
        private string _name;

        [XmlElement(ElementName = "confidence")]
        public Confidence Confidence { get; set; }

        [XmlAttribute(AttributeName = "name")]
        public string Name
        {
            get { return _name; }
            set
            {
                // Null or empty input is ignored and the earlier value is kept, so the
                // constructor's empty assignment leaves the name null. Any other value is stored
                // lowercased, so Policy can compare it with a lowercased rule protection type.
                if (!string.IsNullOrEmpty(value))
                {
                    _name = value.ToLower();
                }
            }
        }

        public ProtectionType()
        {
            Confidence = new Confidence();
            Name = string.Empty;
        }
    }
}

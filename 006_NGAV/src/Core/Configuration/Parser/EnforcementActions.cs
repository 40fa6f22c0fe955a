/*
 * Per-confidence enforcement action strings from the ngavPolicy XML, stored in lowercase. Each
 * setter ignores null or empty input, so a value, once set, cannot be cleared, and an empty
 * element keeps the previous value.
 */
using System;
using System.Xml.Serialization;

namespace NGAV.Core.Configuration.Parser
{
    [XmlRoot(ElementName = "enforcementActions")]
    public class EnforcementActions
    {
        /// <summary>
        /// Backing fields; they are never null once the constructor has run.
        /// </summary>
        private string _low;
        private string _medium;
        private string _high;

        [XmlElement(ElementName = "low")]
        public string Low
        {
            get { return _low; }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    // ToLower uses the current culture; for example, "Prevent" is stored as
                    // "prevent".
                    _low = value.ToLower();
                }
            }
        }

        [XmlElement(ElementName = "medium")]
        public string Medium
        {
            get { return _medium; }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    _medium = value.ToLower();
                }
            }
        }

        [XmlElement(ElementName = "high")]
        public string High
        {
            get { return _high; }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    _high = value.ToLower();
                }
            }
        }

        /// <summary>
        /// The fields are set to empty first because the setters skip empty strings. The property
        /// assignments after them are no-ops, and the fields stay empty rather than null.
        /// </summary>
        public EnforcementActions()
        {
            _low = String.Empty;
            _medium = String.Empty;
            _high = String.Empty;

            Low = String.Empty;
            Medium = String.Empty;
            High = String.Empty;
        }
    }
}

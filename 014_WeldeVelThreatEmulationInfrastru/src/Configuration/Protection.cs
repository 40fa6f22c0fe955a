/*
 * Describes one protection entry as XML attributes plus repeated skipModule and hook child
 * elements, all without a namespace.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    [XmlRoot(ElementName = "protection")]
    public class Protection
    {

        [XmlElement(ElementName = "skipModule")]
        public List<SkipModule> SkipModule { get; set; }

        /// <summary>
        /// Each hook child becomes one Hook object. The property name Hooks differs from the
        /// element name, and the attribute fixes the element name.
        /// </summary>
        [XmlElement(ElementName = "hook")]
        public List<Hook> Hooks { get; set; }

        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Plain bool attributes default to false when absent, so a missing enabled attribute reads
        /// the same as enabled set to false.
        /// </summary>
        [XmlAttribute(AttributeName = "enabled")]
        public bool Enabled { get; set; }

        [XmlAttribute(AttributeName = "mode")]
        public string Mode { get; set; }

        [XmlAttribute(AttributeName = "ignoreNonTrackedDll")]
        public bool IgnoreNonTrackedDll { get; set; }

        [XmlAttribute(AttributeName = "extendedTrapAllocation")]
        public bool ExtendedTrapAllocation { get; set; }
    }

   
}

/*
 * Collects the repeated element children of an extraction list into Element objects, in the order
 * they appear. BrowserExtension reaches this list through its ExtractionElementsList property.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    [XmlRoot(ElementName = "ExtractionElementsList", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class ExtractionElementsList : Setting
    {

        /// <summary>
        /// Entries are stored as read. Elements with duplicate names are not merged.
        /// </summary>
        private List<Element> elementField;

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "element", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public List<Element> Element
        {
            get
            {
                return this.elementField;
            }
            set
            {
                this.elementField = value;
            }
        }
    }
}

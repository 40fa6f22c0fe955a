/*
 * Groups any number of ExclusionList entries. XmlElement on the list makes each ExclusionList
 * child a direct repeated element, so the XML has no extra container between this element and its
 * entries.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    [XmlRoot(ElementName = "ExclusionLists", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class ExclusionLists : Setting
    {

        private List<ExclusionList> exclusionListField;

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "ExclusionList", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public List<ExclusionList> ExclusionList
        {
            get
            {
                return this.exclusionListField;
            }
            set
            {
                this.exclusionListField = value;
            }
        }
    }
}

/*
 * Pairs a list type label with its excluded items. One ExclusionList element holds a ListType
 * string and a nested ExcludedItemList, and several of these sit side by side inside
 * ExclusionLists.
 */
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    [XmlRoot(ElementName = "ExclusionList", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class ExclusionList : Setting
    {

        /// <summary>
        /// The label is kept as raw text. No set of allowed values is checked during
        /// deserialization.
        /// </summary>
        private string listTypeField;

        private ExcludedItemList excludedItemListField;

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "ListType", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public string ListType
        {
            get
            {
                return this.listTypeField;
            }
            set
            {
                this.listTypeField = value;
            }
        }

        /// <summary>
        /// Null when the ExcludedItemList element is missing, which is different from an empty list
        /// of items.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "ExcludedItemList", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public ExcludedItemList ExcludedItemList
        {
            get
            {
                return this.excludedItemListField;
            }
            set
            {
                this.excludedItemListField = value;
            }
        }
    }

}

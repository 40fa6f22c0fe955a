/*
 * Holds a flat list of excluded item strings. Each ExcludedItem child element adds one string in
 * document order, with no wrapper element between the list and its items.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    [XmlRoot(ElementName = "ExcludedItemList", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class ExcludedItemList : Setting
    {

        private List<string> excludedItemField;

        /// <summary>
        /// Duplicates and empty strings are kept exactly as they appear, because nothing in this
        /// class filters the list.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "ExcludedItem", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public List<string> ExcludedItem
        {
            get
            {
                return this.excludedItemField;
            }
            set
            {
                this.excludedItemField = value;
            }
        }
    }
}

/*
 * Describes one extraction entry: a name, a boolean action and two optional integer part fields,
 * each read from a child element in the policy namespace. Instances are the repeated items of
 * ExtractionElementsList.
 */
using System;
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    /// <summary>
    /// XmlRoot applies only when an Element is the document root. Inside ExtractionElementsList,
    /// the list property's attribute supplies the element name.
    /// </summary>
    [XmlRoot(ElementName = "element", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class Element : Setting
    {
        private string nameField;

        /// <summary>
        /// Action is a nullable bool here, unlike the nullable int Action of Type. The XML for this
        /// entry must therefore hold true, false, 1 or 0.
        /// </summary>
        private Nullable<bool> actionField;

        /// <summary>
        /// Both part fields stay null when their elements are missing. No relation between the two
        /// fields is enforced here.
        /// </summary>
        private Nullable<int> part_idField;

        private Nullable<int> part_codeField;

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "name", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public string Name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "action", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public Nullable<bool> Action
        {
            get
            {
                return this.actionField;
            }
            set
            {
                this.actionField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "part_id", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public Nullable<int> Part_id
        {
            get
            {
                return this.part_idField;
            }
            set
            {
                this.part_idField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "part_code", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public Nullable<int> Part_code
        {
            get
            {
                return this.part_codeField;
            }
            set
            {
                this.part_codeField = value;
            }
        }
    }

}

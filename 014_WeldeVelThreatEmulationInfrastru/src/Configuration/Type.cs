/*
 * One name/action pair, shared as the entry type of ActionPerFileTypeList and ActionsForTypesList,
 * where the action is a nullable integer code.
 */
using System;
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    /// <summary>
    /// This class name hides System.Type inside this namespace. Code that imports both namespaces
    /// must qualify which Type it means.
    /// </summary>
    [XmlRoot(ElementName = "type", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class Type : Setting
    {

        private string nameField;

        private Nullable<int> actionField;

        [System.Xml.Serialization.XmlElementAttribute(ElementName="name", Namespace= "http://schema.weldevel.com/policy/v1/")]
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

        /// <summary>
        /// Null when the action element is absent. A non-integer value makes deserialization throw
        /// an exception.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "action", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public Nullable<int> Action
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
    }
}

/*
 * Has the same shape as ActionPerFileTypeList but is bound to a different element name. It holds a
 * flat sequence of type children, each read into a Configuration.Type with a name and a numeric
 * action.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    /// <summary>
    /// XmlRoot applies only when this class is serialized as the document root. When it is nested
    /// in BrowserExtension, the ActionsForTypesList property's own attribute names the element.
    /// </summary>
    [XmlRoot(ElementName = "ActionsForTypesList", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class ActionsForTypesList : Setting
    {

        private List<Type> typeField;

        [System.Xml.Serialization.XmlElementAttribute(ElementName ="type", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public List<Type> Type
        {
            get
            {
                return this.typeField;
            }
            set
            {
                this.typeField = value;
            }
        }
    }

}

/*
 * Maps a list of type entries from the policy XML. Each repeated child element in the policy
 * namespace becomes one Type object, and there is no wrapper element between this list and its
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    [XmlRoot(ElementName = "ActionPerFileTypeList", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class ActionPerFileTypeList : Setting
    {

        private List<Type> typeField;

        /// <summary>
        /// Inside this namespace, Type resolves to the Configuration.Type class, not System.Type,
        /// because names in the enclosing namespace take precedence over the using System
        /// directive.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "type", Namespace ="http://schema.weldevel.com/policy/v1/")]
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

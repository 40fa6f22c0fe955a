/*
 * Root of the EFRPolicy XML in the policy namespace, leading down through AntiRansomeWare to the
 * backup process list. Xmlns is declared as an attribute named xmlns and starts empty.
 */
using System;
using System.Xml.Serialization;

namespace NGAV.Core.Configuration.Parser
{
    [XmlRoot(ElementName = "EFRPolicy", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class NgavPolicyFromServer
    {
        [XmlElement(ElementName = "AntiRansomeWare", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public AntiRansomeWare AntiRansomeWare { get; set; }

        [XmlAttribute(AttributeName = "xmlns")]
        public string Xmlns { get; set; }

        public NgavPolicyFromServer()
        {
            AntiRansomeWare = new AntiRansomeWare();
            Xmlns = String.Empty;
        }
    }
}

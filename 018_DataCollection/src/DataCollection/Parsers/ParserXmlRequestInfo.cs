/*
 * XML shape of a RequestInfo document: destination servers plus domain, user and machine names, an
 * ID, an environment and CK. It declares no namespace and no constructor, so DestServers stays
 * null when the XML has no DestServers element.
 */
using DataCollection.Const;
using System.Collections.Generic;
using System.Xml.Serialization;
using EPNetUtils.Helper;

namespace DataCollection.Parsers
{
    [XmlRoot(ElementName = "RequestInfo")]
    public class ParserXmlRequestInfo
    {
        [XmlArray(ElementName = "DestServers")]
        [XmlArrayItem(ElementName = "DestServer")]
        public List<DestServer> DestServers { get; set; }

        [XmlElement(ElementName = "DN")]
        public string DomainName { get; set; }

        [XmlElement(ElementName = "UN")]
        public string UserName { get; set; }

        [XmlElement(ElementName = "MN")]
        public string MachineName { get; set; }

        [XmlElement(ElementName = "ID")]
        public string ID { get; set; }

        [XmlElement(ElementName = "Environment")]
        public string Environment { get; set; }

        [XmlElement(ElementName = "CK")]
        public string CK { get; set; }
    }
}

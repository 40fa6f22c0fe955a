/*
 * XML-bound internal settings that Policy loads from the internal policy file: upload endpoints,
 * retry interval, blacklist limit, an ID and a key. EvnoNiaServer later reads ZAURI from the
 * loaded instance. Each element name must match the XML exactly as written, including
 * RetrayInerval.
 */
using DataCollection.Const;
using System.Xml.Serialization;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;

namespace DataCollection.Parsers
{
    [XmlRoot(ElementName = "DCInternalPolicy", Namespace = "http://schema.vendor.example/policy/v1/")]
    public class DCInternalPolicy
    {
        [XmlElement(ElementName = "ID")]
        public string ID { get; set; }

        [XmlElement(ElementName = "BlackListCountMax")]
        public int BlackListCountMax { get; set; }

        [XmlElement(ElementName = "SBAURI")]
        public string SBAURI { get; set; }

        [XmlElement(ElementName = "ZAURI")]
        public string ZAURI { get; set; }

        [XmlElement(ElementName = "Key")]
        public string Key { get; set; }

        [XmlElement(ElementName = "RetrayInerval")]
        public int RetrayInerval { get; set; }

        /// <summary>
        /// XmlSerializer runs this constructor before it assigns the elements it finds, so any
        /// element missing from the file keeps the default set here.
        /// </summary>
        public DCInternalPolicy()
        {
            RetrayInerval = Constants.DefaultRetryInterval;
            SBAURI = "https://forensics-report.vendor.example/upload";
            ZAURI = "http://lockup.vendor.example/upload";
            BlackListCountMax = Constants.DefaultBlackListCountMax;
        }
    }
}

/*
 * Maps one file extension to an action string. Both values are read as raw text from the ext and
 * fileaction child elements, and FileExtensions holds a list of these entries.
 */
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    [XmlRoot(ElementName = "FileExtensionElement", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class FileExtensionElement : Setting
    {

        private string extField;

        private string fileactionField;

        /// <summary>
        /// The extension is stored exactly as written, so any leading dot or letter case is
        /// whatever the XML supplies.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "ext", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public string Ext
        {
            get
            {
                return this.extField;
            }
            set
            {
                this.extField = value;
            }
        }

        /// <summary>
        /// The action is an unparsed string, unlike the numeric action code of Type.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(ElementName = "fileaction", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public string Fileaction
        {
            get
            {
                return this.fileactionField;
            }
            set
            {
                this.fileactionField = value;
            }
        }
    }
}

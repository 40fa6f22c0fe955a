/*
 * Wraps the repeated FileExtensionElement entries that FileMonitoring reaches through its
 * FileExtensions property.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    /// <summary>
    /// The lowercase root name matters only for root-level serialization. Nested in FileMonitoring,
    /// the property attribute supplies the same name.
    /// </summary>
    [XmlRoot(ElementName = "fileExtensions", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class FileExtensions : Setting
    {

        private List<FileExtensionElement> fileExtensionElementField;

        /// <summary>
        /// Uses the positional form of XmlElement for the element name, which is equivalent to
        /// setting ElementName.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("FileExtensionElement", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public List<FileExtensionElement> FileExtensionElement
        {
            get
            {
                return this.fileExtensionElementField;
            }
            set
            {
                this.fileExtensionElementField = value;
            }
        }
    }
}

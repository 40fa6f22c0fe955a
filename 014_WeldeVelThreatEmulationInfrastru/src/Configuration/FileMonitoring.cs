/*
 * Describes file system monitoring in a policy. It holds an on/off flag, a default action string
 * for files written to disk, and a per-extension list through FileExtensions, which in turn holds
 * FileExtensionElement entries. All three members stay null when their elements are absent, so a
 * reader must handle null separately from false or an empty list.
 */
using System;
using System.Xml.Serialization;

namespace WeldeVel.ThreatEmulation.Infrastructure.Configuration
{
    [XmlRoot(ElementName = "FileMonitoring", Namespace = "http://schema.weldevel.com/policy/v1/")]
    public class FileMonitoring : Setting
    {

        /// <summary>
        /// Tri-state flag: null when fileMonitorEnabled is missing, otherwise the parsed boolean.
        /// </summary>
        private Nullable<bool> fileMonitorEnabledField;

        /// <summary>
        /// The default action is kept as text. It is not checked against the fileaction strings of
        /// the per-extension entries.
        /// </summary>
        private string defaultActionForFilesWrittenToFileSystemField;

        private FileExtensions fileExtensionsField;

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "fileMonitorEnabled", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public Nullable<bool> FileMonitorEnabled
        {
            get
            {
                return this.fileMonitorEnabledField;
            }
            set
            {
                this.fileMonitorEnabledField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "defaultActionForFilesWrittenToFileSystem", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public string DefaultActionForFilesWrittenToFileSystem
        {
            get
            {
                return this.defaultActionForFilesWrittenToFileSystemField;
            }
            set
            {
                this.defaultActionForFilesWrittenToFileSystemField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(ElementName = "fileExtensions", Namespace = "http://schema.weldevel.com/policy/v1/")]
        public FileExtensions FileExtensions
        {
            get
            {
                return this.fileExtensionsField;
            }
            set
            {
                this.fileExtensionsField = value;
            }
        }
    }

}

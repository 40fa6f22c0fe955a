using DataCollection.Const;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DataCollection.Parsers
{
    [XmlRoot(ElementName = "Archive", Namespace = "http://schema.vendor.example/policy/v1/")]
    public class Archive
    {
        [XmlElement(ElementName = "Task")]
        public Task Task { get; set; }
        [XmlElement(ElementName = "DataToCollect")]
        public DataToCollect DataToCollect { get; set; }
        /// <summary>
        /// This property has no XML attribute, so XmlSerializer maps it to a child element named
        /// FileToCollect; when absent it stays an empty string.
        /// </summary>
        public string FileToCollect { get; set; }

        public Archive()
        {
            Task = new Task();
            DataToCollect = new DataToCollect();
            FileToCollect = string.Empty;
        }

    }

    [XmlRoot(ElementName = "UploadConfig", Namespace = "http://schema.vendor.example/policy/v1/")]
    public class UploadConfig
    {
        [XmlArray(ElementName = "Archives")]
        [XmlArrayItem(ElementName = "Archive")]
        public List<Archive> Archives { get; set; }
        public UploadConfig()
        {
            Archives = new List<Archive>();
        }
    }

    [XmlRoot(ElementName = "DcPolicy", Namespace = "http://schema.vendor.example/policy/v1/")]
    public class ParserDcPolicy
    {
        [XmlElement(ElementName = "MaxZipSize")]
        public int MaxZipSize { get; set; }

        [XmlElement(ElementName = "MaxStorageSize")]
        public int MaxStorageSize { get; set; }

        [XmlElement(ElementName = "UploadConfig")]
        public UploadConfig UploadConfig { get; set; }

        /// <summary>
        /// Enabled gets no default, so a DcPolicy without the enabled attribute reads as false.
        /// </summary>
        [XmlAttribute(AttributeName = "enabled")]
        public bool Enabled { get; set; }

        [XmlArray(ElementName = "ObfuscationTypes")]
        [XmlArrayItem(ElementName = "type")]
        public List<ObfuscationTypes> ObfuscationTypes { get; set; }
        public ParserDcPolicy()
        {
            MaxZipSize = Constants.DefaultMaxZipSize;
            MaxStorageSize = Constants.DefaultMaxStorageSize;
            UploadConfig = new UploadConfig();
            ObfuscationTypes = new List<ObfuscationTypes>();
        }
    }
}

/*
 * Declares the XML shape of a data-collection request: which forensics report, dumps, and generic
 * files or folders to gather. Constructors set up the lists and the Generic section, so these stay
 * non-null when their elements are absent from the XML.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using DataCollection.Const;

namespace DataCollection.Parsers
{
    [XmlRoot(ElementName = "GenericFile", Namespace = "http://schema.vendor.example/policy/v1/")]
    public class GenericFile
    {
        /// <summary>
        /// Serialized as an ExcludedFiles wrapper holding one ExcludedFile element per entry. If
        /// the wrapper is absent, the empty list from the constructor remains.
        /// </summary>
        [XmlArray(ElementName = "ExcludedFiles")]
        [XmlArrayItem(ElementName = "ExcludedFile")]
        public List<string> ExcludedFile { get; set; }

        [XmlAttribute(AttributeName = "path")]
        public string Path { get; set; }

        [XmlAttribute(AttributeName = "IsDirectory")]
        public bool IsDirectory { get; set; }
        public GenericFile()
        {
            ExcludedFile = new List<string>();
            Path = string.Empty;
            IsDirectory = false;
        }
    }

    [XmlRoot(ElementName = "Generic", Namespace = "http://schema.vendor.example/policy/v1/")]
    public class Generic
    {
        [XmlElement(ElementName = "GenericFile")]
        public List<GenericFile> GenericFiles { get; set; }
        public Generic()
        {
            GenericFiles = new List<GenericFile>();
        }
    }

    [XmlRoot(ElementName = "AntexDump")]
    public class AntexDump
    {
        [XmlAttribute(AttributeName = "AllDumps")]
        public bool AllDumps { get; set; }
    }

    [XmlRoot(ElementName = "DataToCollect", Namespace = "http://schema.vendor.example/policy/v1/")]
    public class DataToCollect
    {
        /// <summary>
        /// ForensicsReport and AntexDump get no default, so they are null when their elements are
        /// missing; Generic is always created.
        /// </summary>
        [XmlElement(ElementName = "ForensicsReport")]
        public ForensicsReport ForensicsReport { get; set; }
        [XmlElement(ElementName = "AntexDump")]
        public AntexDump AntexDump { get; set; }

        [XmlElement(ElementName = "Generic")]
        public Generic Generic { get; set; }
        public DataToCollect()
        {
            Generic = new Generic();
        }
    }
}

/*
 * Settings for which forensic report content to collect: excluded files, reputations and
 * extensions to include, triggers to skip, and an AllReports switch. The tests pass an instance to
 * EFRReport together with an event database path.
 */
using DataCollection.Const;
using System.Collections.Generic;
using System.Xml.Serialization;
using EPNetUtils.Helper;

namespace DataCollection.Parsers
{
    [XmlRoot(ElementName = "ForensicsReport", Namespace = "http://schema.vendor.example/policy/v1/")]
    public class ForensicsReport
    {

        #region Objects
        /// <summary>
        /// Each list maps to a wrapper element holding repeated items. For example,
        /// &lt;ExcludedFiles&gt;&lt;ExcludedFile&gt;a&lt;/ExcludedFile&gt;&lt;/ExcludedFiles&gt;
        /// yields the one-item list ["a"].
        /// </summary>
        [XmlArray(ElementName = "ExcludedFiles")]
        [XmlArrayItem(ElementName = "ExcludedFile")]
        public List<string> ExcludedFile { get; set; }

        [XmlArray(ElementName = "FilesByReputation")]
        [XmlArrayItem(ElementName = "Reputation")]
        public List<Reputation> IncludedFilesByReputation { get; set; }

        [XmlArray(ElementName = "ExcludedTriggers")]
        [XmlArrayItem(ElementName = "Trigger")]
        public List<TriggerType> ExcludedTriggers { get; set; }

        [XmlArray(ElementName = "FilesByExtentions")]
        [XmlArrayItem(ElementName = "Extention")]
        public List<string> IncludedFilesByExtentions { get; set; }

        /// <summary>
        /// When the attribute is absent, this stays false.
        /// </summary>
        [XmlAttribute(AttributeName = "AllReports")]
        public bool AllReports { get; set; }

        #endregion

        #region Ctor
        /// <summary>
        /// Starting with empty lists means a document that leaves out a wrapper element still gives
        /// a non-null list, so callers can iterate without a null check.
        /// </summary>
        public ForensicsReport()
        {
            ExcludedFile = new List<string>();
            IncludedFilesByReputation = new List<Reputation>();
            ExcludedTriggers = new List<TriggerType>();
            IncludedFilesByExtentions = new List<string>();
        }

        #endregion
    }
}
